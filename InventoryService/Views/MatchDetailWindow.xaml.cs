/*
 * Shows the inventory entries that match one estimate part and acts on them in two ways.
 * Double-clicking a direct entry sends the vehicle VIN, the estimate file name and the part's PnId
 * to an invoice-history endpoint. It then adds up the quantities of the non-voided invoices and,
 * if some quantity is still needed, opens an IssueInvoiceWindow as a modal child with that
 * quantity and the next invoice number from the server. The photo button trades the
 * registry-stored client credentials for a web token and opens the portal's photo page in the
 * default browser. The constructor fields feed only the history check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using InventoryService.Services;
using Microsoft.Extensions.Configuration;

namespace InventoryService.Views;

public partial class MatchDetailWindow : Window
{
    /// <summary>
    /// Captured once at construction and sent unchanged with every history request made from this
    /// window.
    /// </summary>
    private readonly string _vin;
    private readonly string _fileName;
    /// <summary>
    /// The quantity the estimate needs; it is compared with the sum of non-voided invoice
    /// quantities.
    /// </summary>
    private readonly int _requiredQty;
    public MatchDetailWindow(string partsNumber, string description, List<MatchDetailItem> matchItems, string vin, string fileName, int requiredQty)
    {
        InitializeComponent();
        Services.WindowStateManager.Attach(this);
        _vin = vin;
        _fileName = fileName;
        _requiredQty = requiredQty;
        txtPartNumber.Text = partsNumber;
        txtDescription.Text = description;
        Title = $"Match Details – {partsNumber}";
        MatchListView.ItemsSource = matchItems;
    }

    private async void MatchListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only direct rows take part in the history check, and double-clicking any other row does
        // nothing.
        if (MatchListView.SelectedItem is MatchDetailItem item && item.IsDirect)
        {
            // Check if PnId is available for direct items to fetch history
            if (item.PnId == null)
            {
                MessageBox.Show("This part cannot be checked for order history (Missing PnId).", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Credentials are read from the registry on every click, so new settings take
                // effect without reopening the window.
                var clientId = RegistryService.ReadValue("ClientId");
                var clientKey = RegistryService.ReadValue("ClientKey");
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientKey))
                {
                    MessageBox.Show("Please configure Client ID and Key first.", "Configuration Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var config = ((App)Application.Current).Configuration;
                var baseUrl = config?["Api:PkApiBaseUrl"] ?? "https://portal-api.example";
                var url = $"{baseUrl.TrimEnd('/')}/v4/invoice-history";

                AppLogger.Info($"Checking history: {url}");

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("pk-client-id", clientId);
                client.DefaultRequestHeaders.Add("client-key", clientKey);

                // The suffix check ignores case: "EST1" becomes "EST1.ENV" and "est1.env" is left
                // as is, while a null or empty name is sent without change.
                var fn = _fileName;
                if (!string.IsNullOrEmpty(fn) && !fn.EndsWith(".ENV", StringComparison.OrdinalIgnoreCase))
                    fn += ".ENV";

                // The anonymous object is serialized with its property names as written, so the
                // JSON keys are vin, file, pn_id and with_items.
                var requestBody = new { vin = _vin, file = fn, pn_id = item.PnId, with_items = true };
                var jsonRequest = JsonSerializer.Serialize(requestBody);
                AppLogger.Info($"Request Body: {jsonRequest}");

                var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content);

                AppLogger.Info($"Response Status: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    using var jsonDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var root = jsonDoc.RootElement;
                    
                    AppLogger.Info($"Required Qty for this PN: {_requiredQty}");

                    int totalOrdered = 0;
                    // A missing "invoices" property, or one that is not an array, leaves the total
                    // at 0.
                    if (root.TryGetProperty("invoices", out var invoices) && invoices.ValueKind == JsonValueKind.Array)
                    {
                        AppLogger.Info($"Found {invoices.GetArrayLength()} invoices.");
                        foreach (var invoice in invoices.EnumerateArray())
                        {
                            // A missing invoice_number is logged as "unknown" and a JSON null as
                            // an empty string.
                            var invNum = invoice.TryGetProperty("invoice_number", out var invNumProp) ? invNumProp.GetString() ?? "" : "unknown";
                            // A missing "voided" counts as not voided, and a non-boolean value
                            // makes GetBoolean throw into the outer catch.
                            var isVoided = invoice.TryGetProperty("voided", out var voidedProp) && voidedProp.GetBoolean();
                            
                            var invQty = 0;
                            // qty may be a JSON number or a numeric string; a non-integer or
                            // out-of-range number makes GetInt32 throw, and any other kind leaves
                            // 0.
                            if (invoice.TryGetProperty("qty", out var qtyProp))
                            {
                                if (qtyProp.ValueKind == JsonValueKind.Number)
                                    invQty = qtyProp.GetInt32();
                                else if (qtyProp.ValueKind == JsonValueKind.String && int.TryParse(qtyProp.GetString(), out int q))
                                    invQty = q;
                            }
                            
                            AppLogger.Info($"Invoice {invNum}: Qty={invQty}, Voided={isVoided}");

                            if (!isVoided)
                            {
                                totalOrdered += invQty;
                            }
                        }
                    }

                    AppLogger.Info($"Total Ordered Qty: {totalOrdered}");
                    // Example: required 4 and invoices of 3 and 2 (non-voided) give a total of 5,
                    // so the part is reported as ordered; the totalOrdered > 0 guard sends the
                    // case of required 0 with nothing ordered to the remaining-quantity check
                    // instead.
                    if (totalOrdered > 0 && totalOrdered >= _requiredQty)
                    {
                        MessageBox.Show($"This part (PN# {item.PartNumber}) has already been ordered for this vehicle.\n\nRequired: {_requiredQty}\nAlready Ordered: {totalOrdered}", "Already Ordered", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    long? nextInvoiceNumber = null;
                    // Both camelCase and snake_case keys are accepted, but only a numeric value is
                    // used, so a string value leaves the number null.
                    if (root.TryGetProperty("nextInvoiceNumber", out var nextInvProp) || root.TryGetProperty("next_invoice_number", out nextInvProp))
                    {
                        if (nextInvProp.ValueKind == JsonValueKind.Number)
                            nextInvoiceNumber = nextInvProp.GetInt64();
                    }

                    // Open Issue Invoice window to issue new invoice
                    int remainingQty = Math.Min(item.Qty, _requiredQty - totalOrdered);
                    // The remaining quantity is min(item.Qty, required − ordered): with an item
                    // Qty of 5, required 4 and ordered 1 it is 3, and a row with Qty 0 lands here
                    // with 0.
                    if (remainingQty <= 0)
                    {
                        MessageBox.Show("This part has already been ordered to its full quantity or the inventory is exhausted.", "Already Ordered", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Only the VIN and the file name are filled in, which is all the invoice
                    // window receives about the estimate.
                    var estimate = new InventoryService.Models.EmsInventoryResult
                    {
                        Vin = _vin,
                        EstimateFile = _fileName
                    };

                    // The row's decimal Price is converted to double to fit the model's property.
                    var matchPart = new InventoryService.Models.EmsInventoryResultPart
                    {
                        InventoryId = item.InventoryId,
                        PartsNumber = item.PartNumber,
                        Description = item.PartDescription,
                        Price = (double)item.Price,
                        Source = item.Source,
                        PnId = item.PnId
                    };

                    // The server's next invoice number overwrites the box only when the response
                    // gave one as a number.
                    var issueWin = new IssueInvoiceWindow(matchPart, estimate, remainingQty, item.Location);
                    if (nextInvoiceNumber != null)
                    {
                        issueWin.InvoiceNumberBox.Text = nextInvoiceNumber.Value.ToString();
                    }
                    // Owner is set before ShowDialog so the dialog stays over this window; its
                    // result is only logged, and the list is not reloaded.
                    issueWin.Owner = this;
                    if (issueWin.ShowDialog() == true)
                    {
                        AppLogger.Info("Invoice issued from MatchDetailWindow.");
                    }
                }
                else
                {
                    // On a non-success status only the code is shown, and the response body is not
                    // read.
                    MessageBox.Show($"Failed to check order history: {response.StatusCode}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Network, JSON and invoice-window exceptions all end here, so none escapes this
                // async void handler.
                MessageBox.Show($"Error checking order history: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void Photo_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row it sits in, and rows without an InventoryId do
        // nothing.
        if (sender is FrameworkElement fe && fe.DataContext is MatchDetailItem item)
        {
            if (item.InventoryId.HasValue)
            {
                try
                {
                    var clientId = RegistryService.ReadValue("ClientId");
                    var clientKey = RegistryService.ReadValue("ClientKey");

                    if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientKey))
                    {
                        MessageBox.Show("Please configure Client ID and Key first.", "Configuration Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var config = ((App)Application.Current).Configuration;
                    var baseUrl = config?["Api:PkPortalBaseUrl"] ?? "https://portal-api.example";
                    // API calls use the configured portal base URL, and PortalUrlResolver works
                    // out the browser-facing base from the configuration and that URL.
                    var portalBaseUrl = PortalUrlResolver.GetUiBaseUrl(config, baseUrl);
                    var authPath = config?["Api:PkPortalAuthPath"] ?? "/api/service/inventory-service/auth";
                    // Replace /auth with /web-token for the login page
                    var webTokenPath = authPath.Replace("/auth", "/web-token");
                    var url = baseUrl.TrimEnd('/') + "/" + webTokenPath.TrimStart('/');
                    
                    AppLogger.Info($"Getting web token for photo: {url}");

                    using var client = new HttpClient();
                    // Here the credentials go in the JSON body under the keys clientId and
                    // accessKey, not in headers as in the history check.
                    var authBody = new { clientId, accessKey = clientKey };
                    var content = new StringContent(JsonSerializer.Serialize(authBody), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(url, content);

                    AppLogger.Info($"Auth Response Status: {response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    {
                        using var jsonDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                        var root = jsonDoc.RootElement;
                        
                        string token = "";
                        // "token" is preferred, and if it exists but is null, "accessToken" is not
                        // checked and the empty-token error follows.
                        if (root.TryGetProperty("token", out var tokenProp))
                        {
                            token = tokenProp.GetString() ?? "";
                        }
                        else if (root.TryGetProperty("accessToken", out var accessTokenProp))
                        {
                            token = accessTokenProp.GetString() ?? "";
                        }

                        if (string.IsNullOrEmpty(token))
                        {
                            MessageBox.Show("Authentication successful but no token was found in the response.", "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Construct URL with token and inventoryId as query params
                        var encodedRedirect = WebUtility.UrlEncode($"/parts-photo?inventoryId={item.InventoryId}");
                        var fullUrl = $"{portalBaseUrl.TrimEnd('/')}/inventory-service/login?token={token}&redirect={encodedRedirect}";
                        
                        // UseShellExecute must be true for a URL to open in the default browser,
                        // because .NET Core defaults it to false.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = fullUrl,
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        MessageBox.Show($"Failed to get authentication token: {response.StatusCode}", "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open browser: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}

/// <summary>
/// One row of the match list, bound through the list's ItemsSource. IsDirect and PnId control the
/// history check, and InventoryId controls the photo button.
/// </summary>
public class MatchDetailItem
{
    public string PartNumber { get; set; } = string.Empty;
    public string PartDescription { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Contact { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public bool HasPhoto { get; set; }
    public bool IsDirect { get; set; }
    public long? InventoryId { get; set; }
    public long? PnId { get; set; }
    public int Qty { get; set; }
    public decimal Price { get; set; }
    public decimal Cost { get; set; }
}
