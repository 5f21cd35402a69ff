/*
 * Covers settings and database upkeep: RegistryService moving legacy registry values into the
 * current key, the clamping of retention days, and InventoryContext.Initialize upgrading a
 * database that has fewer columns while keeping its rows. The registry tests start from
 * ResetRegistry so that earlier tests leave nothing behind.
 */
using InventoryService.Data;
using InventoryService.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Xunit;

namespace InventoryService.Tests;

public class SettingsAndDatabaseTests
{
    [Fact]
    public void LegacyRegistryValuesMoveToTheCurrentKeyWithoutOverwritingIt()
    {
        TestEnvironment.ResetRegistry();
        // The legacy values live under LocalMachine.
        using (var legacy = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZenbeVo\InventoryService"))
        {
            legacy.SetValue("SyncFolders", @"C:\Estimates");
            legacy.SetValue("ClientId", "OLD-ID");
        }
        // The current key already holds ClientId, so migration must not replace it with the legacy
        // value.
        RegistryService.SaveValue("ClientId", "C100");

        RegistryService.MigrateLegacyRegistryIfNeeded();

        // After migration the legacy key is gone.
        Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZenbeVo\InventoryService"));
        Assert.Equal(@"C:\Estimates", RegistryService.ReadValue("SyncFolders"));
        Assert.Equal("C100", RegistryService.ReadValue("ClientId"));
    }

    /// <summary>
    /// A stored 1000 is cut down to 365; text that does not parse falls back to
    /// DefaultRetentionDays.
    /// </summary>
    [Theory]
    [InlineData("1000", 365)]
    [InlineData("not a number", RegistryService.DefaultRetentionDays)]
    public void RetentionDaysAreKeptBetweenOneAndAYear(string stored, int expected)
    {
        TestEnvironment.ResetRegistry();
        RegistryService.SaveValue("RetentionDays", stored);

        Assert.Equal(expected, RegistryService.GetRetentionDaysFromRegistry());
    }

    [Fact]
    public void AnOlderDatabaseGainsTheTrackingAndPriceColumnsAndKeepsItsRows()
    {
        // Uses its own temp folder, apart from TestEnvironment's database.
        var path = Path.Combine(Directory.CreateTempSubdirectory("olddb-").FullName, "estimate.db");
        using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The tables as the first release made them, before upload_payload, the tracking
            // flags, error_message, price and source.
            command.CommandText =
                "CREATE TABLE ems_inventory_result (id INTEGER PRIMARY KEY AUTOINCREMENT, updated_at TEXT NOT NULL, estimate_file TEXT NOT NULL, " +
                "year TEXT NOT NULL, make TEXT NOT NULL, model TEXT NOT NULL, vin TEXT NOT NULL, detail TEXT NOT NULL);" +
                "CREATE TABLE ems_inventory_result_parts (id INTEGER PRIMARY KEY AUTOINCREMENT, ems_inventory_result_id INTEGER NOT NULL, " +
                "parts_number TEXT NOT NULL, description TEXT NOT NULL);" +
                "INSERT INTO ems_inventory_result (updated_at, estimate_file, year, make, model, vin, detail) " +
                "VALUES ('2026-11-01 10:00:00', 'EST001', '2019', 'TOYOTA', 'COROLLA', 'VIN001', '{}');" +
                "INSERT INTO ems_inventory_result_parts (ems_inventory_result_id, parts_number, description) VALUES (1, '52119-02A90', 'COVER');";
            // Creates both tables with fewer columns than the model has, plus one result row with
            // one part.
            command.ExecuteNonQuery();
        }

        // Initialize is expected to add the missing columns without losing the row.
        InventoryContext.Initialize(path);

        using var context = new InventoryContext();
        var row = context.EmsInventoryResults.Include(r => r.Parts).Single();
        // For the existing row, the added columns read as false for IsSuccess and empty for
        // UploadPayload, and the part's added price reads as null.
        Assert.Equal(("EST001", false, ""), (row.EstimateFile, row.IsSuccess, row.UploadPayload));
        Assert.Null(row.Parts.Single().Price);
    }
}
