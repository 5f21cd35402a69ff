using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using InventoryService.Models;
using Microsoft.Extensions.Configuration;

namespace InventoryService.Services;

/// <summary>
/// The client's support requests on the portal. Every failure throws with the server's message,
/// which the support windows show.
/// </summary>
public class SupportCaseService
{
    private readonly IConfiguration _config;
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public SupportCaseService(IConfiguration config)
    {
        _config = config;
    }

    private string GetSupportCaseUrl()
    {
        // Only a missing key falls back to the default. An empty value leaves just the base URL.
        var path = _config["Api:PkApiSupportCasePath"] ?? "/v5/support-cases";
        return $"{PortalService.GetApiBaseUrl(_config)}{path}";
    }

    /// <summary>
    /// Sends the incident period, the details and every attachment as one multipart request.
    /// </summary>
    public async Task SubmitAsync(DateTime incidentStart, DateTime incidentEnd, string details, IEnumerable<string> attachmentPaths)
    {
        // The round-trip "O" format keeps the kind: UTC values end in "Z", and local ones carry
        // their offset.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(incidentStart.ToString("O")), "incidentStart" },
            { new StringContent(incidentEnd.ToString("O")), "incidentEnd" },
            { new StringContent(details ?? string.Empty), "details" }
        };
        // Each file is read whole into memory. A missing or unreadable file throws before any
        // request is sent.
        foreach (var path in attachmentPaths)
        {
            var file = new ByteArrayContent(await File.ReadAllBytesAsync(path));
            file.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(path));
            // All files share the "attachments" field name, and each keeps its own file name.
            form.Add(file, "attachments", Path.GetFileName(path));
        }

        using var client = PortalService.CreateApiClient();
        var response = await client.PostAsync(GetSupportCaseUrl(), form);
        await EnsureSuccessAsync(response);
    }

    public async Task<List<SupportCaseSummary>> ListAsync()
    {
        using var client = PortalService.CreateApiClient();
        var response = await client.GetAsync(GetSupportCaseUrl());
        await EnsureSuccessAsync(response);
        // A JSON null body gives an empty list.
        return JsonSerializer.Deserialize<List<SupportCaseSummary>>(await response.Content.ReadAsStringAsync(), ReadOptions) ?? new List<SupportCaseSummary>();
    }

    public async Task<SupportCaseDetail> GetAsync(long id)
    {
        using var client = PortalService.CreateApiClient();
        var response = await client.GetAsync($"{GetSupportCaseUrl()}/{id}");
        await EnsureSuccessAsync(response);
        return JsonSerializer.Deserialize<SupportCaseDetail>(await response.Content.ReadAsStringAsync(), ReadOptions)
            ?? throw new InvalidOperationException($"Support request {id} was not returned.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var message = await response.Content.ReadAsStringAsync();
        // A non-empty body becomes the message as it is. An empty 404 gives "The portal answered
        // 404 NotFound.".
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
            ? $"The portal answered {(int)response.StatusCode} {response.StatusCode}."
            : message);
    }

    // The file types the support window lets the user pick.
    private static string GetContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".zip" => "application/zip",
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".txt" or ".log" => "text/plain",
        ".csv" => "text/csv",
        _ => "application/octet-stream"
    };
}
