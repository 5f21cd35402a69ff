/*
 * Drives InventoryScanner over the test folder, registered as SyncFolders, against the local
 * portal, then reads the SQLite results through a new InventoryContext. The tests cover a full
 * scan and the skip of an unchanged file, the retry of a file whose later upload failed, and
 * failures stored for a blank vehicle header and for a wrong key. They also cover a file the
 * portal already audited, RealtimeFolderMonitor's hand-off of quiet file groups, and retention
 * cleanup. Settings such as ClientKey and RetentionDays are changed through RegistryService before
 * the scanner runs.
 */
using InventoryService.Data;
using InventoryService.Models;
using InventoryService.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace InventoryService.Tests;

/// <summary>
/// The estimate scanning job as the tray service runs it: the scanner over the watched folders,
/// against the portal stand-in, keeping its results in SQLite.
/// </summary>
public class ScanningTests : IAsyncLifetime
{
    private TestEnvironment _env = null!;

    public async Task InitializeAsync()
    {
        _env = await TestEnvironment.StartAsync();
        // Registers the temp folder so RunScanAsync walks it.
        RegistryService.SaveValue("SyncFolders", _env.Folder);
    }

    public async Task DisposeAsync() => await _env.DisposeAsync();

    private void WriteEstimateWithOneMatch(string name) =>
        DbfFile.WriteEstimate(_env.Folder, name, "2019", "TOYOTA", "COROLLA", "2T1BURHE0KC123456",
            new object?[] { 1, 1, "FRT BUMPER COVER", "52119-02A90", "PAN", 412.5 },
            new object?[] { 2, 1, "GRILLE", "53111-99999", "PAN", 80 });

    /// <summary>
    /// A new context on each call reads what the scanner saved; Include loads each result's parts.
    /// </summary>
    private static List<EmsInventoryResult> StoredResults()
    {
        using var context = new InventoryContext();
        return context.EmsInventoryResults.Include(r => r.Parts).ToList();
    }

    [Fact]
    public async Task AScanUploadsANewEstimateKeepsItsMatchAndSkipsItWhenUnchanged()
    {
        WriteEstimateWithOneMatch("EST300");
        var scanner = new InventoryScanner(_env.Config);
        var processed = new List<(string File, VehicleHeader Header, bool Match, int Parts)>();
        // Records each processed estimate with its header, match flag and matched part count.
        scanner.OnEstimateProcessed += (file, header, match, parts) => processed.Add((file, header, match, parts));

        await scanner.RunScanAsync();
        var first = Assert.Single(StoredResults());
        // The second scan sees the same unchanged file.
        await scanner.RunScanAsync();

        Assert.True(first.IsSuccess);
        Assert.True(first.IsMatchFound);
        Assert.Equal(("EST300", "2T1BURHE0KC123456"), (first.EstimateFile, first.Vin));
        var part = Assert.Single(first.Parts);
        // The stored price is the portal's match price, 389.99, not the estimate's 412.5.
        Assert.Equal(("52119-02A90", (double?)389.99, "YARD"), (part.PartsNumber, part.Price, part.Source));
        // Only one event is recorded, because the second scan processed nothing.
        var (file, header, match, parts) = Assert.Single(processed);
        Assert.Equal(("EST300", "TOYOTA", "Northern Mutual", true, 1), (file, header.Make, header.Insurer, match, parts));
        // The unchanged file is not uploaded again: the row is as the first scan left it.
        Assert.Equal(first.UpdatedAt, Assert.Single(StoredResults()).UpdatedAt);
    }

    [Fact]
    public async Task AFailedFileIsRetriedByTheNextScanBesideItsEarlierResult()
    {
        WriteEstimateWithOneMatch("EST305");
        var lin = Path.Combine(_env.Folder, "EST305.LIN");
        await new InventoryScanner(_env.Config).RunScanAsync();
        // The estimate is written again and its upload fails: a failure row without a vehicle
        // header now stands beside the success row, newer than the file.
        File.SetLastWriteTime(lin, DateTime.Now);
        // The wrong key makes this upload fail. The key is restored right after, so the next scan
        // can upload.
        RegistryService.SaveValue("ClientKey", "wrong-key");
        await new InventoryScanner(_env.Config).ProcessSingleFileAsync(lin);
        RegistryService.SaveValue("ClientKey", TestEnvironment.ClientKey);
        var scanner = new InventoryScanner(_env.Config);
        var errors = new List<string>();
        scanner.OnError += (title, message) => errors.Add(message);

        await scanner.RunScanAsync();

        Assert.Empty(errors);
        var rows = StoredResults();
        var failure = Assert.Single(rows, r => !r.IsSuccess);
        // The success row being newer than the failure shows that the scan retried the file and
        // uploaded it again.
        Assert.True(Assert.Single(rows, r => r.IsSuccess).UpdatedAt > failure.UpdatedAt);
    }

    [Fact]
    public async Task AVehicleWithoutYearMakeAndModelIsStoredAsAFailure()
    {
        WriteEstimateWithOneMatch("EST301");
        // Overwrites the vehicle file with a blank year, make and model but keeps a VIN.
        DbfFile.Write(Path.Combine(_env.Folder, "EST301V.VEH"), DbfFile.VehFields, new object?[] { "", "", "", "", "VIN301" });

        await new InventoryScanner(_env.Config).ProcessSingleFileAsync(Path.Combine(_env.Folder, "EST301.LIN"));

        var row = Assert.Single(StoredResults());
        Assert.False(row.IsSuccess);
        Assert.Equal("Missing required vehicle header data.", row.ErrorMessage);
    }

    [Fact]
    public async Task AWrongKeyIsStoredAsAnAuthenticationFailureAndReported()
    {
        RegistryService.SaveValue("ClientKey", "wrong-key");
        WriteEstimateWithOneMatch("EST302");
        var scanner = new InventoryScanner(_env.Config);
        var errors = new List<string>();
        scanner.OnError += (title, message) => errors.Add(title);

        var (hasMatch, _) = await scanner.ProcessSingleFileAsync(Path.Combine(_env.Folder, "EST302.LIN"));

        // Zero here, because the failed upload reports no match.
        Assert.Equal(0, hasMatch);
        Assert.Equal("Authentication failed.", Assert.Single(StoredResults()).ErrorMessage);
        Assert.Equal("Auth Error", Assert.Single(errors));
    }

    [Fact]
    public async Task AFileThePortalAlreadyHasIsStoredAsProcessed()
    {
        WriteEstimateWithOneMatch("EST303");
        var lin = Path.Combine(_env.Folder, "EST303.LIN");
        await new InventoryScanner(_env.Config).ProcessSingleFileAsync(lin);
        // Deleting the local rows makes the file look new locally while the portal still holds it.
        using (var context = new InventoryContext())
            await context.EmsInventoryResults.ExecuteDeleteAsync();

        await new InventoryScanner(_env.Config).ProcessSingleFileAsync(lin);

        var row = Assert.Single(StoredResults());
        Assert.True(row.IsSuccess);
        Assert.False(row.IsMatchFound);
        // Stored as a success without a match, with this detail text.
        Assert.Equal("Already audited in cloud", row.Detail);
    }

    [Fact]
    public async Task TheRealtimeMonitorHandsOnTheLinFileOnceTheGroupIsQuiet()
    {
        // A concurrent queue, since the handler may run on a thread other than the test's.
        var handedOn = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var both = new TaskCompletionSource();
        // The monitor is watching before any file is written.
        using var monitor = new RealtimeFolderMonitor(new[] { _env.Folder });
        monitor.OnFileGroupReadyAsync += path =>
        {
            handedOn.Enqueue(path);
            if (handedOn.Count == 2) both.TrySetResult();
            return Task.CompletedTask;
        };

        WriteEstimateWithOneMatch("EST304");
        // A LIN name ending in V, like a vehicle file's, is still the whole estimate name.
        var lin = Path.Combine(_env.Folder, "EST30V.LIN");
        DbfFile.Write(lin, DbfFile.LinFields, new object?[] { 1, 1, "GRILLE", "53111-99999", "PAN", 80 });

        // Fails after 30 seconds if both groups have not been handed on.
        await both.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Both sides are sorted, so the test does not depend on the order of hand-off.
        Assert.Equal(new[] { lin, Path.Combine(_env.Folder, "EST304.LIN") }.Order(), handedOn.Order());
    }

    [Fact]
    public async Task CleanupRemovesRowsOlderThanTheRetentionDays()
    {
        RegistryService.SaveValue("RetentionDays", "30");
        using (var context = new InventoryContext())
        {
            // One row a day past the 30-day retention and one a day inside it.
            context.EmsInventoryResults.Add(new EmsInventoryResult { EstimateFile = "OLD", UpdatedAt = DateTime.Now.AddDays(-31) });
            context.EmsInventoryResults.Add(new EmsInventoryResult { EstimateFile = "RECENT", UpdatedAt = DateTime.Now.AddDays(-29) });
            await context.SaveChangesAsync();
        }

        await new InventoryScanner(_env.Config).RunCleanupAsync();

        Assert.Equal("RECENT", Assert.Single(StoredResults()).EstimateFile);
    }
}
