/*
 * Tests LinFileReader on estimate files written with DbfFile. It covers line items, the vehicle
 * header and the insurer details from one estimate, the make-code fallback, and empty headers for
 * missing or record-less files. The assembly attribute makes all tests in this assembly run one at
 * a time.
 */
using InventoryService.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InventoryService.Tests;

public class LinFileReaderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lin-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ReadsAnEstimatesLinesVehicleAndInsurer()
    {
        DbfFile.WriteEstimate(_folder, "EST100", "2019", "TOYOTA", "COROLLA", "2T1BURHE0KC123456",
            new object?[] { 1, 2, "FRT BUMPER COVER", "52119-02A90", "PAN", 412.5 },
            new object?[] { 2, 1, "HEADLAMP ASSY", "", "PAM", null });

        var items = LinFileReader.ReadLineItems(Path.Combine(_folder, "EST100.LIN"));
        var header = LinFileReader.ReadVehicleHeader(Path.Combine(_folder, "EST100V.VEH"));
        LinFileReader.PopulateAd1Info(Path.Combine(_folder, "EST100.AD1"), header);

        Assert.Equal(2, items.Count);
        // The clean part number drops the hyphen: 52119-02A90 becomes 5211902A90.
        Assert.Equal((1, 2, "FRT BUMPER COVER", "52119-02A90", "5211902A90", "PAN", (double?)412.5),
            (items[0].LineNumber, items[0].Qty, items[0].Desc, items[0].PartsNum, items[0].CleanPn, items[0].Type, items[0].Price));
        // A blank price stays unknown rather than zero, and no part number gives no clean number.
        Assert.Null(items[1].Price);
        Assert.Equal("", items[1].CleanPn);
        Assert.Equal(("2019", "TOYOTA", "COROLLA", "2T1BURHE0KC123456"), (header.Year, header.Make, header.Model, header.Vin));
        Assert.Equal(("Northern Mutual", "CLM-77"), (header.Insurer, header.ClaimNumber));
    }

    [Fact]
    public void MakeCodeStandsInOnlyForABlankMakeDescription()
    {
        var path = Path.Combine(_folder, "EST200V.VEH");
        // A blank make description with a make code filled in.
        DbfFile.Write(path, DbfFile.VehFields, new object?[] { "2020", "", "HOND", "CIVIC", "VIN200" });
        Assert.Equal("HOND", LinFileReader.ReadVehicleHeader(path).Make);

        DbfFile.Write(path, DbfFile.VehFields, new object?[] { "2020", "HONDA", "HOND", "CIVIC", "VIN200" });
        Assert.Equal("HONDA", LinFileReader.ReadVehicleHeader(path).Make);
    }

    [Fact]
    public void MissingOrEmptyHeaderFilesGiveAnEmptyHeader()
    {
        var empty = Path.Combine(_folder, "EMPTYV.VEH");
        // No records are passed, so the file has a header and field list but no rows.
        DbfFile.Write(empty, DbfFile.VehFields);

        // A path that does not exist gives an empty header rather than an exception.
        Assert.Equal("", LinFileReader.ReadVehicleHeader(Path.Combine(_folder, "NONE.VEH")).Year);
        Assert.Equal("", LinFileReader.ReadVehicleHeader(empty).Model);
    }
}
