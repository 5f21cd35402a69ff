using System.Net.Http;
using System.Text;
using System.Text.Json;
using InventoryService.Models;
using Microsoft.Extensions.Configuration;

namespace InventoryService.Services;

/// <summary>
/// The portal calls that several windows share: the credential check, the invoice preferences
/// and tax rates, and the invoice preview, issue and PDF.
/// </summary>
public class PortalService
{
    private readonly IConfiguration? _config;
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public PortalService(IConfiguration? config)
    {
        _config = config;
    }

    /// <summary>
    /// Posts the same login the scanner posts. Any failure, including an unreachable server, is
    /// logged and answers false.
    /// </summary>
    public async Task<bool> VerifyCredentialsAsync(string clientId, string clientKey)
    {
        try
        {
            var loginRequest = new InventoryLoginRequest
            {
                ClientId = clientId,
                ClientSecret = clientKey,
                Workstation = Environment.MachineName,
                MachineId = RegistryService.ReadMachineId()
            };

            var baseUrl = _config?["Api:PkPortalBaseUrl"] ?? "https://portalapi.example";
            var authPath = _config?["Api:PkPortalAuthPath"] ?? "/api/service/inventory-service/auth";

            using var client = new HttpClient();
            var content = new StringContent(JsonSerializer.Serialize(loginRequest), Encoding.UTF8, "application/json");
            var response = await client.PostAsync($"{baseUrl}{authPath}", content);
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning($"Credential check failed: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Credential check error", ex);
            return false;
        }
    }

    /// <summary>
    /// Throws when the portal refuses, so the caller's error message is shown.
    /// </summary>
    public async Task<InvoicePreferenceV2?> GetInvoicePreferenceV2Async()
    {
        var path = _config?["Api:PkApiInvoicePreferenceV2Path"] ?? "/v5/invoice-preference-v2";
        using var client = CreateApiClient();
        var response = await client.GetAsync($"{GetApiBaseUrl(_config)}{path}");
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<InvoicePreferenceV2>(await response.Content.ReadAsStringAsync(), ReadOptions);
    }

    public async Task<List<Tax>> GetTaxRatesAsync()
    {
        var path = _config?["Api:PkApiTaxPath"] ?? "/v4/tax-rate";
        using var client = CreateApiClient();
        var response = await client.GetAsync($"{GetApiBaseUrl(_config)}{path}");
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<List<Tax>>(await response.Content.ReadAsStringAsync(), ReadOptions) ?? new List<Tax>();
    }

    public async Task<byte[]?> PreviewInvoiceAsync(Invoice invoice)
    {
        var path = _config?["Api:PkApiInvoicePreviewPath"] ?? "/v4/invoice-preview";
        return await GetPdfAsync(client => client.PostAsync($"{GetApiBaseUrl(_config)}{path}",
            new StringContent(JsonSerializer.Serialize(invoice), Encoding.UTF8, "application/json")));
    }

    public async Task<byte[]?> GetInvoicePdfAsync(long invoiceId, string locale)
    {
        var path = _config?["Api:PkApiInvoicePdfPath"] ?? "/v4/invoice-pdf";
        return await GetPdfAsync(client => client.GetAsync(
            $"{GetApiBaseUrl(_config)}{path}/{invoiceId}?locale={Uri.EscapeDataString(locale)}"));
    }

    /// <summary>
    /// A refused request comes back as Success false with the server's text as the message, so
    /// the window can show why.
    /// </summary>
    public async Task<IssueInvoiceResponse> IssueInvoiceAsync(IssueInvoiceRequest request)
    {
        var path = _config?["Api:PkApiInvoiceIssuePath"] ?? "/v4/invoice-issue";
        using var client = CreateApiClient();
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GetApiBaseUrl(_config)}{path}", content);
        var responseText = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            AppLogger.Warning($"Invoice {request.InvoiceNumber} refused: {response.StatusCode} {responseText}");
            return new IssueInvoiceResponse { Success = false, Message = responseText };
        }
        return JsonSerializer.Deserialize<IssueInvoiceResponse>(responseText, ReadOptions) ?? new IssueInvoiceResponse();
    }

    /// <summary>
    /// Null when the request fails or answers an error; the failure is logged.
    /// </summary>
    private static async Task<byte[]?> GetPdfAsync(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        try
        {
            using var client = CreateApiClient();
            var response = await send(client);
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Error($"PDF request failed: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                return null;
            }
            return await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("PDF request error", ex);
            return null;
        }
    }

    /// <summary>
    /// Each call reads the client id and key from the registry, so a saved change applies at
    /// once.
    /// </summary>
    internal static HttpClient CreateApiClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.Add("pk-client-id", RegistryService.ReadValue("ClientId"));
        client.DefaultRequestHeaders.Add("client-key", RegistryService.ReadValue("ClientKey"));
        client.DefaultRequestHeaders.Add("pk-workstation", Environment.MachineName);
        return client;
    }

    internal static string GetApiBaseUrl(IConfiguration? config)
    {
        return (config?["Api:PkApiBaseUrl"] ?? "https://api.inventory-portal.example").TrimEnd('/');
    }
}
