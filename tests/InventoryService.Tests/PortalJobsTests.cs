/*
 * Exercises the portal-facing services the way the windows call them. Each test runs against a
 * fresh TestEnvironment that InitializeAsync builds and DisposeAsync tears down. PortalService
 * checks credentials, issues invoices, and fetches and previews PDFs. CloudSyncService registers
 * the installation and searches uploaded results. SupportCaseService submits, lists and reads
 * support requests. Where a search needs data, estimates are first uploaded through
 * InventoryScanner. JSON stored in a result's detail is read back with case-insensitive options.
 */
using System.Text;
using System.Text.Json;
using InventoryService.Models;
using InventoryService.Services;
using Xunit;

namespace InventoryService.Tests;

/// <summary>
/// The portal jobs, through the program's services as the windows call them, against the portal
/// stand-in.
/// </summary>
public class PortalJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private TestEnvironment _env = null!;

    public async Task InitializeAsync() => _env = await TestEnvironment.StartAsync();

    public async Task DisposeAsync() => await _env.DisposeAsync();

    [Fact]
    public async Task ConfigurationChecksTheCredentialsAndRegistersTheInstallation()
    {
        var portal = new PortalService(_env.Config);
        var cloud = new CloudSyncService(_env.Config);

        Assert.True(await portal.VerifyCredentialsAsync(TestEnvironment.ClientId, TestEnvironment.ClientKey));
        Assert.False(await portal.VerifyCredentialsAsync(TestEnvironment.ClientId, "wrong-key"));
        // The queue URL's last segment carries the client id.
        Assert.EndsWith("inventory-C100", (await cloud.RegisterInstallationAsync(TestEnvironment.ClientId, TestEnvironment.ClientKey))!.QueueUrl);
        // A refused registration only makes the window warn.
        Assert.Null(await cloud.RegisterInstallationAsync(TestEnvironment.ClientId, "wrong-key"));
    }

    [Fact]
    public async Task AnIssuedInvoicesPdfIsFetchedByItsIdAndItsNumberCannotBeReused()
    {
        var portal = new PortalService(_env.Config);
        var preferences = await portal.GetInvoicePreferenceV2Async();
        var supplier = preferences!.Suppliers.First(s => s.IsDefault);
        // Only the rates for the default supplier's province are sent; the test expects exactly
        // one, HST.
        var taxes = (await portal.GetTaxRatesAsync()).Where(t => t.ProvinceState == supplier.CompanyProvince).ToList();
        var request = new IssueInvoiceRequest
        {
            InvoiceNumber = 1001,
            Vin = "2T1BURHE0KC123456",
            EmsFileName = "EST100.ENV",
            InventoryId = 501,
            Description = "FRT BUMPER COVER",
            Qty = 1,
            Price = 389.99,
            Taxes = taxes,
            InvoicePreference = new InvoicePreference { CompanyName = supplier.CompanyName, BillToName = preferences.Client.BillToName }
        };

        var issued = await portal.IssueInvoiceAsync(request);
        // InvoiceId!.Value throws if the issue gave no id, so a failed issue stops the test here.
        var pdf = await portal.GetInvoicePdfAsync(issued.InvoiceId!.Value, "en");
        // The identical request reuses invoice number 1001, which the portal refuses.
        var reused = await portal.IssueInvoiceAsync(request);

        Assert.True(issued.Success);
        Assert.Equal("HST", Assert.Single(taxes).Name);
        // The bytes are decoded as ASCII only to find the %PDF signature and the invoice text.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf!));
        Assert.Contains("Invoice 1001", Encoding.ASCII.GetString(pdf!));
        Assert.False(reused.Success);
        Assert.Contains("1001 is already used", reused.Message);
        // An id with no invoice gives null rather than an exception.
        Assert.Null(await portal.GetInvoicePdfAsync(999999, "en"));
    }

    [Fact]
    public async Task APreviewGivesAPdfOfTheInvoiceSent()
    {
        // Worked total: 2 × 100 = 200, HST at 13 percent adds 26, so the total is 226.00.
        var pdf = await new PortalService(_env.Config).PreviewInvoiceAsync(new Invoice
        {
            InvoiceNumber = 2002,
            PartsNumber = "52119-02A90",
            Qty = 2,
            Price = 100m,
            Taxes = new List<Tax> { new() { Name = "HST", Rate = 13 } }
        });

        var text = Encoding.ASCII.GetString(pdf!);
        Assert.Contains("PREVIEW - Invoice 2002", text);
        Assert.Contains("Total: 226.00", text);
    }

    [Fact]
    public async Task AnUploadedEstimateIsFoundByThePortalSearchWithItsDetail()
    {
        // EST100's bumper cover line is matched by the portal and its grille line is not. EST101
        // has no match, so it appears only when no-match results are included.
        DbfFile.WriteEstimate(_env.Folder, "EST100", "2019", "TOYOTA", "COROLLA", "2T1BURHE0KC123456",
            new object?[] { 1, 1, "FRT BUMPER COVER", "52119-02A90", "PAN", 412.5 },
            new object?[] { 2, 1, "GRILLE", "53111-99999", "PAN", 80 });
        DbfFile.WriteEstimate(_env.Folder, "EST101", "2018", "FORD", "F150", "1FTEW1E50JFA00001",
            new object?[] { 1, 1, "MIRROR", "JL3Z-17682", "PAN", 150 });
        var scanner = new InventoryScanner(_env.Config);
        await scanner.ProcessSingleFileAsync(Path.Combine(_env.Folder, "EST100.LIN"));
        await scanner.ProcessSingleFileAsync(Path.Combine(_env.Folder, "EST101.LIN"));
        var cloud = new CloudSyncService(_env.Config);
        // Covers the last 30 days through today, with room for up to 1000 results.
        var search = new InventoryResultSearchRequest { StartDate = DateTime.Today.AddDays(-30), EndDate = DateTime.Today, Limit = 1000 };

        var matchesOnly = await cloud.SearchInventoryResultsAsync(search);
        search.IncludeNoMatches = true;
        var all = await cloud.SearchInventoryResultsAsync(search);
        var found = Assert.Single(matchesOnly!.Results);
        var detail = await cloud.GetInventoryResultDetailAsync(found.Id);

        Assert.Equal(("EST100", 1, true), (found.EstimateFile, found.MatchedPartsCount, found.IsMatchFound));
        Assert.Equal(2, all!.Results.Count);
        // The detail window reads the match answer and the payload sent, line by line.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Detail and UploadPayload are JSON text; case-insensitive binding lets the DTO properties
        // match the casing the JSON uses.
        var match = JsonSerializer.Deserialize<EmsPartsMatchDto>(detail!.Detail, options)!;
        var sent = JsonSerializer.Deserialize<EmsVehicleDto>(detail.UploadPayload, options)!;
        // Parts are keyed by line number as a string, and PnMapping by the clean part number.
        Assert.Equal(501, match.Parts["1"].MatchResult.Single().InventoryId);
        Assert.Equal("Harbour Auto Recyclers", match.Clients["C200"].ClientName);
        Assert.Equal(9001, match.PnMapping["5211902A90"].Id);
        Assert.Equal(new[] { "FRT BUMPER COVER", "GRILLE" }, sent.PartsItemList.Select(p => p.Desc));
        // An unknown result id gives null.
        Assert.Null(await cloud.GetInventoryResultDetailAsync(424242));
    }

    [Fact]
    public async Task ASupportRequestIsSubmittedListedAndShownWithItsAttachment()
    {
        var service = new SupportCaseService(_env.Config);
        var log = Path.Combine(_env.Folder, "monitor.log");
        await File.WriteAllTextAsync(log, "upload failed at 10:02\n");

        // The range spans all of today, ending at tomorrow minus one tick.
        await service.SubmitAsync(DateTime.Today, DateTime.Today.AddDays(1).AddTicks(-1), "Uploads stop after lunch.", new[] { log });
        var listed = Assert.Single(await service.ListAsync());
        var detail = await service.GetAsync(listed.Id);

        Assert.Equal("Uploads stop after lunch.", detail.Details);
        var attachment = Assert.Single(detail.Attachments);
        // 23 bytes is the length of the ASCII line written above, newline included.
        Assert.Equal(("monitor.log", "text/plain", 23L), (attachment.FileName, attachment.ContentType, attachment.ByteSize));
        // A refusal reaches the window as the server's own message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SubmitAsync(DateTime.Today, DateTime.Today, "", Array.Empty<string>()));
        Assert.Equal("Please describe the problem.", refused.Message);
    }
}
