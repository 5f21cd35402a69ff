using Microsoft.Extensions.Configuration;

namespace InventoryService.Services;

public static class PortalUrlResolver
{
    /// <summary>
    /// The portal's browser address. Api:PkPortalUiBaseUrl is used when set, because the pages
    /// may be served apart from the API; otherwise the API base is used. No trailing slash.
    /// </summary>
    public static string GetUiBaseUrl(IConfiguration? config, string apiBaseUrl)
    {
        var uiBaseUrl = config?["Api:PkPortalUiBaseUrl"];
        return (string.IsNullOrWhiteSpace(uiBaseUrl) ? apiBaseUrl : uiBaseUrl).TrimEnd('/');
    }
}
