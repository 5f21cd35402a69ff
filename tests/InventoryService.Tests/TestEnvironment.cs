using InventoryService.Data;
using InventoryService.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace InventoryService.Tests;

/// <summary>
/// What the program has around it at run time: the portal (the stand-in, on a free loopback
/// port), the settings pointing at it, the registry's client settings and a fresh SQLite file.
/// </summary>
internal sealed class TestEnvironment : IAsyncDisposable
{
    public const string ClientId = "C100";
    public const string ClientKey = "key-100";

    private readonly WebApplication _portal;

    private TestEnvironment(WebApplication portal, string url, string folder)
    {
        _portal = portal;
        Folder = folder;
        Config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Api:PkPortalBaseUrl"] = url,
            ["Api:PkApiBaseUrl"] = url
        }).Build();
    }

    public IConfiguration Config { get; }

    /// <summary>A temp folder for estimates; the database lives beside it.</summary>
    public string Folder { get; }

    public static async Task<TestEnvironment> StartAsync(string clientKey = ClientKey)
    {
        var portal = PortalStandIn.PortalApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await portal.StartAsync();

        ResetRegistry();
        RegistryService.SaveValue("ClientId", ClientId);
        RegistryService.SaveValue("ClientKey", clientKey);

        var folder = Directory.CreateTempSubdirectory("estimates-").FullName;
        InventoryContext.Initialize(Path.Combine(folder, "estimate.db"));
        return new TestEnvironment(portal, portal.Urls.First(), folder);
    }

    public static void ResetRegistry()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ZenbeVo", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZenbeVo", false);
    }

    public async ValueTask DisposeAsync()
    {
        await _portal.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
