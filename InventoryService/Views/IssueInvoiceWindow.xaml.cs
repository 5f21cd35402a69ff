/*
 * Drives a WPF dialog that issues, or previews, an invoice for one inventory part. The constructor
 * starts LoadData, which fills the form and then fetches invoice preferences and tax rates from
 * PortalService, with a loading overlay shown while it waits. Picking a supplier narrows the tax
 * list to that supplier's province, and UpdateTotals turns price, quantity and those taxes into
 * the shown total. The Preview and Issue buttons both go through ProcessInvoice, which validates
 * the form, builds one IssueInvoiceRequest and then either renders a preview PDF or issues the
 * invoice and opens its PDF from the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using InventoryService.Models;
using InventoryService.Services;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace InventoryService.Views
{
    public partial class IssueInvoiceWindow : Window
    {
        private readonly EmsInventoryResultPart _part;
        private readonly EmsInventoryResult _result;
        private readonly PortalService _portalService;
        private readonly int _orderLimit;
        private readonly string _location;
        /// <summary>
        /// Null until the remote load finishes; it supplies the supplier list and the bill-to and
        /// ship-to client details used in every request.
        /// </summary>
        private InvoicePreferenceV2? _preferences;
        /// <summary>
        /// Every tax rate returned by the server; it is filtered by province on each supplier
        /// change.
        /// </summary>
        private List<Tax>? _allTaxes;
        /// <summary>
        /// The taxes for the selected supplier's province, shared by the totals, the request and
        /// the preview; it stays null until a supplier is chosen while _allTaxes is loaded.
        /// </summary>
        private List<Tax>? _selectedTaxes;

        public IssueInvoiceWindow(EmsInventoryResultPart part, EmsInventoryResult result, int orderLimit, string location)
        {
            InitializeComponent();
            _part = part;
            _result = result;
            _orderLimit = orderLimit;
            _location = location;
            // The service is built from the running App's Configuration, so the window relies on
            // Application.Current being that App type.
            _portalService = new PortalService(((App)Application.Current).Configuration);

            // LoadData is async void, so the constructor returns before the remote data arrives
            // and the window opens behind the loading overlay.
            LoadData();
        }

        private async void LoadData()
        {
            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                
                // Initialize UI with available data
                PartDetailText.Text = $"{_part.PartsNumber} - {_part.Description}";
                LocationText.Text = _location;
                // Shown as a date only; the request later stamps its own time when the invoice is
                // actually processed.
                InvoiceDateText.Text = DateTime.Now.ToString("yyyy-MM-dd");
                
                // Populate Quantity
                for (int i = 1; i <= _orderLimit; i++)
                {
                    // Quantities run from 1 to _orderLimit as boxed ints, which is why
                    // UpdateTotals and ProcessInvoice cast SelectedItem back to int; a limit of 0
                    // or less leaves the combo empty.
                    QuantityCombo.Items.Add(i);
                }
                if (QuantityCombo.Items.Count > 0)
                    QuantityCombo.SelectedIndex = 0;

                // Pre-fill Price/Cost
                ListPriceBox.Text = _part.Price?.ToString("F2") ?? "0.00";
                CostBox.Text = "0.00"; // Placeholder

                // Load Async Data (Remote)
                var prefTask = _portalService.GetInvoicePreferenceV2Async();
                // Both requests start before either is awaited, so they run at the same time.
                var taxTask = _portalService.GetTaxRatesAsync();
                
                // If either call fails, WhenAll throws and the catch below shows the connection
                // message; the awaits that follow only read results that are already complete.
                await Task.WhenAll(prefTask, taxTask);
                
                _preferences = await prefTask;
                _allTaxes = await taxTask;

                // Apply Preferences
                if (_preferences != null && _preferences.Suppliers.Any())
                {
                    // _allTaxes is assigned above, before the supplier is selected, so any
                    // selection handling that reads the tax list finds it loaded.
                    SupplierCombo.ItemsSource = _preferences.Suppliers;
                    
                    // Select default supplier
                    var defaultSupplier = _preferences.Suppliers.FirstOrDefault(s => s.IsDefault) 
                                       ?? _preferences.Suppliers.First();
                    // Falls back to the first supplier when none is flagged IsDefault.
                    SupplierCombo.SelectedItem = defaultSupplier;
                }

                UpdateTotals();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to load invoice data", ex);
                MessageBox.Show("Failed to load required data from server. Please check your connection.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The overlay is hidden whether the load succeeded or not, leaving the form usable
                // with whatever was filled in.
                LoadingOverlay.Visibility = Visibility.Hidden;
            }
        }

        private void SupplierCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SupplierCombo.SelectedItem is InvoicePreferenceSupplier supplier)
            {
                // Selections that are not an InvoicePreferenceSupplier, such as a cleared combo,
                // are ignored and leave the old tax fields in place.
                SupplierProvinceText.Text = supplier.CompanyProvince;
                
                if (_allTaxes != null)
                {
                    // Matching is exact string equality on province; a province with no taxes
                    // gives an empty list, so the text reads "0% ()" and the total carries no tax.
                    _selectedTaxes = _allTaxes.Where(t => t.ProvinceState == supplier.CompanyProvince).ToList();
                    var totalTax = _selectedTaxes.Sum(t => t.Rate);
                    // For example, taxes of 5 and 7 named A and B show as "12% (A, B)".
                    SupplierTaxText.Text = $"{totalTax}% ({string.Join(", ", _selectedTaxes.Select(t => t.Name))})";
                }

                UpdateTotals();
            }
        }

        private void UpdateTotals()
        {
            // If the price does not parse or no quantity is chosen, the method returns and the
            // previous total stays on screen.
            if (!decimal.TryParse(ListPriceBox.Text, out var price)) return;
            if (QuantityCombo.SelectedItem == null) return;

            int qty = (int)QuantityCombo.SelectedItem;
            decimal subtotal = price * qty;
            double taxRate = _selectedTaxes?.Sum(t => t.Rate) ?? 0;
            // Rates are percentages added together, so price 10.00, quantity 3 and rates 5 and 8
            // give 30.00 × 1.13 = 33.90.
            decimal total = subtotal * (decimal)(1 + taxRate / 100.0);

            // Formatted as currency in the current culture.
            TotalText.Text = total.ToString("C2");
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            await ProcessInvoice(isPreview: true);
        }

        private async void IssueButton_Click(object sender, RoutedEventArgs e)
        {
            // Only issuing asks for confirmation; a preview runs without asking.
            var confirm = MessageBox.Show("Are you sure you want to issue this invoice?", "Confirm Issue", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                await ProcessInvoice(isPreview: false);
            }
        }
        
        private async Task ProcessInvoice(bool isPreview)
        {
            // ValidateForm guarantees that the invoice number and list price parse and that a
            // supplier is chosen, so the Parse calls and the supplier cast below rely on it.
            if (!ValidateForm()) return;

            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;

                var supplier = (InvoicePreferenceSupplier)SupplierCombo.SelectedItem;
                // Client addresses come from the loaded preferences, so this needs LoadData to
                // have completed.
                var client = _preferences!.Client;

                // CostBox is not checked by ValidateForm; a non-numeric cost throws from
                // double.Parse here and ends in the catch below. A null InventoryId is sent as 0,
                // a null checkbox state counts as reducing inventory, and any Source other than
                // "0", null included, marks the part as vendor inventory.
                var request = new IssueInvoiceRequest
                {
                    Vin = _result.Vin,
                    EmsFileName = _result.EstimateFile + ".ENV",
                    InvoiceNumber = long.Parse(InvoiceNumberBox.Text),
                    Description = _part.Description,
                    InvoiceDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    InventoryId = _part.InventoryId ?? 0,
                    Qty = (int)QuantityCombo.SelectedItem,
                    Price = double.Parse(ListPriceBox.Text),
                    Cost = double.Parse(CostBox.Text),
                    ReduceInventory = ReduceInventoryCheck.IsChecked ?? true,
                    SupplierTaxId = supplier.SupplierTaxId,
                    IsVendorInventory = _part.Source != "0",
                    Taxes = _selectedTaxes,
                    InvoicePreference = new Models.InvoicePreference
                    {
                        CompanyName = supplier.CompanyName,
                        CompanyAddress1 = supplier.CompanyAddress1,
                        CompanyAddress2 = supplier.CompanyAddress2,
                        CompanyCity = supplier.CompanyCity,
                        CompanyZip = supplier.CompanyZip,
                        CompanyProvince = supplier.CompanyProvince,
                        CompanyPhone = supplier.CompanyPhone,
                        CompanyEmail = supplier.CompanyEmail,
                        SupplierTaxId = supplier.SupplierTaxId,
                        SupplierTaxName = supplier.SupplierTaxName,
                        SupplierTaxRate = supplier.SupplierTaxRate,

                        BillToName = client.BillToName,
                        BillToAddress1 = client.BillToAddress1,
                        BillToAddress2 = client.BillToAddress2,
                        BillToCity = client.BillToCity,
                        BillToProvince = client.BillToProvince,
                        BillToZip = client.BillToZip,

                        ShipToName = client.ShipToName,
                        ShipToAddress1 = client.ShipToAddress1,
                        ShipToAddress2 = client.ShipToAddress2,
                        ShipToCity = client.ShipToCity,
                        ShipToProvince = client.ShipToProvince,
                        ShipToZip = client.ShipToZip
                    }
                };

                if (isPreview)
                {
                    // The preview sends the same values as the request, plus part number ids, with
                    // a date-only InvoiceDate and the summed tax rate, to the server for rendering
                    // without issuing anything.
                    var previewInvoice = new Models.Invoice
                    {
                        Vin = request.Vin,
                        EmsFileName = request.EmsFileName,
                        PnId = _part.PnId,
                        PartsNumber = _part.PartsNumber,
                        Description = _part.Description,
                        InvoiceNumber = request.InvoiceNumber,
                        InvoiceDate = DateTime.Now.ToString("yyyy-MM-dd"),
                        Qty = request.Qty,
                        Price = (decimal)request.Price,
                        Cost = (decimal)request.Cost,
                        TaxRate = (decimal)_selectedTaxes!.Sum(t => t.Rate),
                        Taxes = _selectedTaxes,
                        SupplierTaxId = supplier.SupplierTaxId,
                        InvoicePreference = request.InvoicePreference
                    };

                    var pdfBytes = await _portalService.PreviewInvoiceAsync(previewInvoice);
                    if (pdfBytes != null)
                    {
                        // Named by invoice number, so previewing the same number again overwrites
                        // the earlier file.
                        var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Preview_{previewInvoice.InvoiceNumber}.pdf");
                        System.IO.File.WriteAllBytes(tempPath, pdfBytes);
                        var psi = new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true };
                        // UseShellExecute opens the PDF with whatever program the system
                        // associates with .pdf files.
                        System.Diagnostics.Process.Start(psi);
                    }
                    else
                    {
                        MessageBox.Show("Failed to generate preview PDF.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    var response = await _portalService.IssueInvoiceAsync(request);

                    if (response.Success)
                    {
                        // Success without an InvoiceId falls through to the failure message below,
                        // since there is no id to fetch a PDF for.
                        if (response.InvoiceId.HasValue)
                        {
                            AppLogger.Info($"Invoice issued successfully: {response.InvoiceId}");

                            // Download and open PDF
                            var pdfBytes = await _portalService.GetInvoicePdfAsync(response.InvoiceId.Value, "en");
                            if (pdfBytes != null)
                            {
                                // A null PDF skips opening the file, but the invoice still counts
                                // as issued and the success message still shows.
                                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Invoice_{response.InvoiceId}.pdf");
                                System.IO.File.WriteAllBytes(tempPath, pdfBytes);
                                
                                var psi = new System.Diagnostics.ProcessStartInfo(tempPath)
                                {
                                    UseShellExecute = true
                                };
                                System.Diagnostics.Process.Start(psi);
                            }
                            
                            MessageBox.Show($"Invoice issued successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            // Setting DialogResult to true tells the code that opened this dialog
                            // that an invoice was issued.
                            this.DialogResult = true;
                            this.Close();
                            // Returning here skips the failure message that follows.
                            return;
                        }
                    }

                    // Reached when the server reports failure or success with no invoice id; the
                    // server's message is shown either way.
                    MessageBox.Show("Failed to issue invoice: " + response.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Parse errors, network errors and file write errors all end here, and the overlay
                // is still hidden in the finally.
                AppLogger.Error("Error processing invoice", ex);
                MessageBox.Show("An error occurred: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Each failing check shows its own warning and stops at the first problem, in the order
        /// invoice number, list price, supplier.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(InvoiceNumberBox.Text) || !long.TryParse(InvoiceNumberBox.Text, out _))
            {
                MessageBox.Show("Please enter a valid Invoice Number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // This check uses double parsing, matching the double.Parse in ProcessInvoice, while
            // UpdateTotals parses the same box as decimal.
            if (string.IsNullOrWhiteSpace(ListPriceBox.Text) || !double.TryParse(ListPriceBox.Text, out _))
            {
                MessageBox.Show("Please enter a valid List Price.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (SupplierCombo.SelectedItem == null)
            {
                MessageBox.Show("Please select a supplier.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            
            return true;
        }
    }
}
