using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using InventoryService.Models;
using Microsoft.Extensions.Configuration;

namespace InventoryService.Services;

/// <summary>
/// The portal's side of the estimates: this installation's registration for match notifications,
/// and the search and detail of the uploaded results.
/// </summary>
public class CloudSyncService
{
    private readonly IConfiguration? _config;
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public CloudSyncService(IConfiguration? config)
    {
        _config = config;
    }

    /// <summary>
    /// Registers this machine for the client and returns the queue its notifications arrive on.
    /// Null when the portal refuses or cannot be reached; the failure is logged.
    /// </summary>
    public async Task<InstallationRegistrationResponse?> RegisterInstallationAsync(string clientId, string clientKey)
    {
        try
        {
            var path = _config?["Api:PkApiInstallationRegisterPath"] ?? "/v5/inventory-service/installations";
            var body = new
            {
                clientId,
                machineId = RegistryService.ReadMachineId(),
                workstation = Environment.MachineName
            };

            // The key being registered may not be saved yet, so the headers carry the arguments.
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("pk-client-id", clientId);
            client.DefaultRequestHeaders.Add("client-key", clientKey);
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var response = await client.PostAsync($"{PortalService.GetApiBaseUrl(_config)}{path}", content);
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning($"Installation registration failed: {response.StatusCode} {responseText}");
                return null;
            }
            return JsonSerializer.Deserialize<InstallationRegistrationResponse>(responseText, ReadOptions);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Installation registration error", ex);
            return null;
        }
    }

    /// <summary>
    /// Throws when the portal refuses, so the search window reports the failure.
    /// </summary>
    public async Task<InventoryResultSearchResponse?> SearchInventoryResultsAsync(InventoryResultSearchRequest request)
    {
        var path = _config?["Api:PkApiInventoryResultSearchPath"] ?? "/v5/inventory-results/search";
        using var client = PortalService.CreateApiClient();
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{PortalService.GetApiBaseUrl(_config)}{path}", content);
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<InventoryResultSearchResponse>(await response.Content.ReadAsStringAsync(), ReadOptions);
    }

    /// <summary>
    /// Null for an id the portal does not know.
    /// </summary>
    public async Task<InventoryResultDetailResponse?> GetInventoryResultDetailAsync(long id)
    {
        var path = _config?["Api:PkApiInventoryResultPath"] ?? "/v5/inventory-results";
        using var client = PortalService.CreateApiClient();
        var response = await client.GetAsync($"{PortalService.GetApiBaseUrl(_config)}{path}/{id}");
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<InventoryResultDetailResponse>(await response.Content.ReadAsStringAsync(), ReadOptions);
    }
}
