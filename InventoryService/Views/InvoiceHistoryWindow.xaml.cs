/*
 * Looks up past invoices on the portal API, lists them in a grid, and lets the user open the
 * selected invoice as a PDF or void it. Searches and voids each send a JSON POST with the client
 * id and key from the registry as headers, while the PDF comes from the application's portal
 * service. The latest search result is kept in _invoices and bound to HistoryGrid. Grid selection
 * decides whether the void button is enabled, and both print and void act on the row currently
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using InventoryService.Models;
using InventoryService.Services;

namespace InventoryService.Views
{
    public partial class InvoiceHistoryWindow : Window
    {
        /// <summary>
        /// Holds the latest search result. It is replaced on each successful search and emptied by
        /// Clear, and an item is changed in place when it is voided.
        /// </summary>
        private List<Invoice> _invoices = new();

        public InvoiceHistoryWindow()
        {
            InitializeComponent();
            WindowStateManager.Attach(this);

            // The default range is the last three days; the time part is dropped when the dates
            // are sent as yyyy-MM-dd.
            StartDatePicker.SelectedDate = DateTime.Now.AddDays(-3);
            EndDatePicker.SelectedDate = DateTime.Now;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            VinTextBox.Text = string.Empty;
            InvoiceNumberTextBox.Text = string.Empty;
            // Because the dates are cleared as well, a search right after Clear is refused until
            // the user enters some criterion.
            StartDatePicker.SelectedDate = null;
            EndDatePicker.SelectedDate = null;
            _invoices.Clear();
            HistoryGrid.ItemsSource = null;
        }

        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string clientId = RegistryService.ReadValue("ClientId");
                string clientKey = RegistryService.ReadValue("ClientKey");

                // Both credentials must be present before any request is built.
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientKey))
                {
                    MessageBox.Show("Please configure Client ID and Key first.", "Configuration Missing",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Validate search criteria
                if (string.IsNullOrEmpty(VinTextBox.Text) &&
                    string.IsNullOrEmpty(InvoiceNumberTextBox.Text) &&
                    StartDatePicker.SelectedDate == null && EndDatePicker.SelectedDate == null)
                {
                    // Any single field is enough: a VIN, an invoice number, a start date or an end
                    // date. A date that is not set is sent as null.
                    MessageBox.Show("Please enter at least one search criteria", "Validation",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Validate invoice number if provided
                long? invoiceNumber = null;
                if (!string.IsNullOrEmpty(InvoiceNumberTextBox.Text))
                {
                    // long.TryParse accepts surrounding spaces, so " 123 " becomes 123. Input such
                    // as "12a", or a value beyond the long range, is rejected.
                    if (long.TryParse(InvoiceNumberTextBox.Text, out long num))
                    {
                        invoiceNumber = num;
                    }
                    else
                    {
                        MessageBox.Show("Invoice number must be a number", "Validation",
                                      MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                var app = (App)Application.Current;
                // The base URL comes from the Api:PkApiBaseUrl setting, or from the built-in
                // default when the configuration or the key is absent. TrimEnd removes a trailing
                // '/' so that only one slash comes before v4/invoice-search.
                string searchUrl = $"{(app.Configuration?["Api:PkApiBaseUrl"] ?? "https://portalapi.zenbevo.example").TrimEnd('/')}/v4/invoice-search";

                // A blank VIN is sent as null rather than as an empty string.
                var searchRequest = new InvoiceSearchRequest
                {
                    Vin = string.IsNullOrWhiteSpace(VinTextBox.Text) ? null : VinTextBox.Text.Trim(),
                    InvoiceNumber = invoiceNumber,
                    StartDate = StartDatePicker.SelectedDate?.ToString("yyyy-MM-dd"),
                    EndDate = EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd"),
                };

                // A new client is created for each search and disposed when the method ends; the
                // two custom headers carry the registry credentials.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("pk-client-id", clientId);
                client.DefaultRequestHeaders.Add("client-key", clientKey);

                // Outgoing property names are camel-cased. The response below is read
                // case-insensitively, so either casing maps onto Invoice.
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var content = new StringContent(JsonSerializer.Serialize(searchRequest, options),
                                              Encoding.UTF8, "application/json");

                var response = await client.PostAsync(searchUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // A JSON null body becomes an empty list, so the grid is still rebound and any
                    // earlier rows are cleared.
                    _invoices = JsonSerializer.Deserialize<List<Invoice>>(responseContent,
                               new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();

                    if (_invoices.Count == 0)
                    {
                        MessageBox.Show("No invoices found", "Search Results",
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    HistoryGrid.ItemsSource = _invoices;
                    // Selecting the first row raises HistoryGrid_SelectionChanged, which sets the
                    // void button for that invoice.
                    if (_invoices.Count > 0)
                        HistoryGrid.SelectedIndex = 0;
                }
                else
                {
                    // The raw response body is shown as the error text.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    MessageBox.Show($"Error searching invoices: {errorContent}", "Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Error searching invoices", ex);
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HistoryGrid.SelectedItem is Invoice selected)
            {
                VoidButton.IsEnabled = !selected.IsVoided; // Disable void for voided invoices
            }
            else
            {
                // With no selection the button stays off, so a void can only start from a selected
                // row.
                VoidButton.IsEnabled = false;
            }
        }

        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (HistoryGrid.SelectedItem is not Invoice selected)
            {
                MessageBox.Show("Please select an invoice to print", "Selection Required",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The overlay is hidden in finally, which also runs on the early return for an
                // empty PDF.
                ProgressOverlay.Visibility = Visibility.Visible;

                // The two-letter language code of the current culture, such as "en" for English
                // cultures, is passed along with the invoice id.
                string locale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                byte[]? pdfBytes = await ((App)Application.Current).PortalService.GetInvoicePdfAsync(selected.Id, locale);

                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    MessageBox.Show("Failed to generate invoice PDF. Please check logs for details.", "Printing Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Save to temporary file
                string tempPath = Path.Combine(Path.GetTempPath(), $"Invoice_{selected.InvoiceNumber}.pdf");
                // The file name depends only on the invoice number, so printing the same invoice
                // again overwrites the earlier file. UseShellExecute below hands the file to the
                // system's associated viewer.
                File.WriteAllBytes(tempPath, pdfBytes);

                // Open in default PDF viewer
                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });

            }
            catch (Exception ex)
            {
                AppLogger.Error("Error printing invoice", ex);
                MessageBox.Show($"Error printing invoice: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ProgressOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private async void VoidButton_Click(object sender, RoutedEventArgs e)
        {
            if (HistoryGrid.SelectedItem is not Invoice selected)
            {
                MessageBox.Show("Please select an invoice to void", "Selection Required",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show($"Are you sure you want to void this invoice {selected.InvoiceNumber}?",
                                       "Void Invoice", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes cancels before a request is sent.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                string clientId = RegistryService.ReadValue("ClientId");
                string clientKey = RegistryService.ReadValue("ClientKey");
                var app = (App)Application.Current;
                string voidUrl = $"{(app.Configuration?["Api:PkApiBaseUrl"] ?? "https://portalapi.zenbevo.example").TrimEnd('/')}/v4/invoice-void";

                // ReturnQty comes from the checkbox, and Qty is the invoice's ReducedQty, sent
                // together with its inventory id.
                var request = new InvoiceVoidRequest
                {
                    Id = selected.Id,
                    InvoiceNumber = selected.InvoiceNumber,
                    ReturnQty = ReturnQtyCheckBox.IsChecked ?? false,
                    InventoryId = selected.InventoryId,
                    Qty = selected.ReducedQty
                };

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("pk-client-id", clientId);
                client.DefaultRequestHeaders.Add("client-key", clientKey);

                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var content = new StringContent(JsonSerializer.Serialize(request, options),
                                              Encoding.UTF8, "application/json");

                var response = await client.PostAsync(voidUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseText = await response.Content.ReadAsStringAsync();
                    // A success status alone is not enough: the body must read "success", ignoring
                    // case and surrounding whitespace. Any other body is shown as the reason for
                    // the failure.
                    if (responseText.Trim().Equals("success", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Invoice voided successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Only the local copy is marked voided. Items.Refresh redraws the grid
                        // rows so the change shows, and the button is turned off just as
                        // SelectionChanged does for a voided invoice.
                        selected.IsVoided = true;
                        HistoryGrid.Items.Refresh();
                        VoidButton.IsEnabled = false;
                    }
                    else
                    {
                        MessageBox.Show($"Failed to void invoice: {responseText}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    MessageBox.Show($"Error voiding invoice: {error}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Error voiding invoice", ex);
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
