/*
 * Runs a settings window for three sets of invoice address data: supplier records and a company
 * bill-to/ship-to record held by a remote service, and a local copy of the same fields kept in the
 * registry. On open, the window reads the registry fields, then the tax table, then the company
 * preference with its supplier list. Each request carries registry-stored credentials as headers
 * and uses a path taken from configuration. The supplier combo box sets _currentSupplier, whose
 * fields are bound into the form with a tax name and rate derived from its province. Service saves
 * post the form as JSON and reload the list, and the local tab is written field by field to the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Configuration;
using InventoryService.Models;

using InventoryService.Services;

namespace InventoryService.Views;

public partial class SupplierSettingsWindow : Window
{
    private const string RegistryKeyPath = "SOFTWARE\\ZenbeVo\\InventoryService";
    private readonly IConfiguration _configuration;
    private InvoicePreferenceV2 _companyPreference = new();
    private List<InvoicePreferenceSupplier> _suppliers = new();
    private InvoicePreferenceSupplier? _currentSupplier;
    private List<Tax> _taxes = new();
    /// <summary>
    /// One array backs all six province combo boxes, so every stored or selected province must be
    /// one of these codes to show as a selection.
    /// </summary>
    private readonly string[] _provinces = new[] { "AB", "BC", "MB", "NB", "NL", "NT", "NS", "NU", "ON", "PE", "QC", "SK", "YT" };

    /// <summary>
    /// Provinces are filled before loading starts, so the SelectedItem assignments made by the
    /// loaders can match an item. The load is started without awaiting, so the constructor returns
    /// while it runs; LoadSettingsAsync catches its own errors and keeps the save buttons disabled
    /// until it finishes.
    /// </summary>
    public SupplierSettingsWindow(IConfiguration configuration)
    {
        _configuration = configuration;
        InitializeComponent();
        WindowStateManager.Attach(this);
        PopulateProvinces();
        _ = LoadSettingsAsync();
    }

    private void PopulateProvinces()
    {
        cbCompanyProvince.ItemsSource = _provinces;
        cbBillToProvince.ItemsSource = _provinces;
        cbShipToProvince.ItemsSource = _provinces;
        cbLocCompanyProvince.ItemsSource = _provinces;
        cbLocBillToProvince.ItemsSource = _provinces;
        cbLocShipToProvince.ItemsSource = _provinces;
    }

    /// <summary>
    /// Disables every save and delete button, loads local, tax and company data in that order, then
    /// re-enables them. The local save button and the supplier buttons are re-enabled in finally,
    /// so they work even when a service call fails.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try
        {
            btnSaveCompany.IsEnabled = false;
            btnSaveLocal.IsEnabled = false;
            btnSaveSupplier.IsEnabled = false;
            btnDeleteSupplier.IsEnabled = false;

            // Local preferences come from the registry, so they load even when a service call
            // below fails and the local tab is never saved with blank fields.
            LoadLocalPreferences();
            await LoadTaxesAsync();
            await LoadCompanyPreferencesAsync();
            // The company tab is enabled only once its fields hold the service's values, so a
            // failed load never posts blank fields over them.
            btnSaveCompany.IsEnabled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnSaveLocal.IsEnabled = true;
            UpdateSupplierButtonStates();
        }
    }

    /// <summary>
    /// Copies each stored registry value into its local-tab control, one value name per field.
    /// </summary>
    private void LoadLocalPreferences()
    {
        txtLocCompanyName.Text = RegistryService.ReadValue("LocCompName");
        txtLocCompanyAddress1.Text = RegistryService.ReadValue("LocCompAddr1");
        txtLocCompanyAddress2.Text = RegistryService.ReadValue("LocCompAddr2");
        txtLocCompanyCity.Text = RegistryService.ReadValue("LocCompCity");
        txtLocCompanyZip.Text = RegistryService.ReadValue("LocCompZip");
        cbLocCompanyProvince.SelectedItem = RegistryService.ReadValue("LocCompProv");
        txtLocCompanyPhone.Text = RegistryService.ReadValue("LocCompPhone");
        txtLocCompanyEmail.Text = RegistryService.ReadValue("LocCompEmail");
        
        // Tax fields are read after the province, so the stored values replace anything a province
        // selection handler writes into them while the tax table is still empty.
        txtLocCompanyTaxId.Text = RegistryService.ReadValue("LocCompTaxId");
        txtLocCompanyTaxName.Text = RegistryService.ReadValue("LocCompTaxName");
        txtLocCompanyTaxRate.Text = RegistryService.ReadValue("LocCompTaxRate");
        // A missing stored rate shows as "0" rather than an empty box.
        if (string.IsNullOrEmpty(txtLocCompanyTaxRate.Text)) txtLocCompanyTaxRate.Text = "0";

        txtLocBillToName.Text = RegistryService.ReadValue("LocBillName");
        txtLocBillToAddress1.Text = RegistryService.ReadValue("LocBillAddr1");
        txtLocBillToAddress2.Text = RegistryService.ReadValue("LocBillAddr2");
        txtLocBillToCity.Text = RegistryService.ReadValue("LocBillCity");
        txtLocBillToZip.Text = RegistryService.ReadValue("LocBillZip");
        cbLocBillToProvince.SelectedItem = RegistryService.ReadValue("LocBillProv");

        txtLocShipToName.Text = RegistryService.ReadValue("LocShipName");
        txtLocShipToAddress1.Text = RegistryService.ReadValue("LocShipAddr1");
        txtLocShipToAddress2.Text = RegistryService.ReadValue("LocShipAddr2");
        txtLocShipToCity.Text = RegistryService.ReadValue("LocShipCity");
        txtLocShipToZip.Text = RegistryService.ReadValue("LocShipZip");
        cbLocShipToProvince.SelectedItem = RegistryService.ReadValue("LocShipProv");
    }

    /// <summary>
    /// Writes every local-tab field to the registry under the same value names LoadLocalPreferences
    /// reads. Text is trimmed, a province with no selection is stored as an empty string, and the
    /// tax rate is stored as typed, without parsing.
    /// </summary>
    private void SaveLocalPreferences()
    {
        try
        {
            btnSaveLocal.IsEnabled = false;
            
            RegistryService.SaveValue("LocCompName", txtLocCompanyName.Text.Trim());
            RegistryService.SaveValue("LocCompAddr1", txtLocCompanyAddress1.Text.Trim());
            RegistryService.SaveValue("LocCompAddr2", txtLocCompanyAddress2.Text.Trim());
            RegistryService.SaveValue("LocCompCity", txtLocCompanyCity.Text.Trim());
            RegistryService.SaveValue("LocCompZip", txtLocCompanyZip.Text.Trim());
            RegistryService.SaveValue("LocCompProv", cbLocCompanyProvince.SelectedItem?.ToString() ?? "");
            RegistryService.SaveValue("LocCompPhone", txtLocCompanyPhone.Text.Trim());
            RegistryService.SaveValue("LocCompEmail", txtLocCompanyEmail.Text.Trim());
            RegistryService.SaveValue("LocCompTaxId", txtLocCompanyTaxId.Text.Trim());
            RegistryService.SaveValue("LocCompTaxName", txtLocCompanyTaxName.Text.Trim());
            RegistryService.SaveValue("LocCompTaxRate", txtLocCompanyTaxRate.Text.Trim());
            
            RegistryService.SaveValue("LocBillName", txtLocBillToName.Text.Trim());
            RegistryService.SaveValue("LocBillAddr1", txtLocBillToAddress1.Text.Trim());
            RegistryService.SaveValue("LocBillAddr2", txtLocBillToAddress2.Text.Trim());
            RegistryService.SaveValue("LocBillCity", txtLocBillToCity.Text.Trim());
            RegistryService.SaveValue("LocBillZip", txtLocBillToZip.Text.Trim());
            RegistryService.SaveValue("LocBillProv", cbLocBillToProvince.SelectedItem?.ToString() ?? "");
            
            RegistryService.SaveValue("LocShipName", txtLocShipToName.Text.Trim());
            RegistryService.SaveValue("LocShipAddr1", txtLocShipToAddress1.Text.Trim());
            RegistryService.SaveValue("LocShipAddr2", txtLocShipToAddress2.Text.Trim());
            RegistryService.SaveValue("LocShipCity", txtLocShipToCity.Text.Trim());
            RegistryService.SaveValue("LocShipZip", txtLocShipToZip.Text.Trim());
            RegistryService.SaveValue("LocShipProv", cbLocShipToProvince.SelectedItem?.ToString() ?? "");

            MessageBox.Show("Local preference saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error saving local preferences: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnSaveLocal.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads both credentials from the registry on each call, so a change there takes effect on the
    /// next request without reopening the window.
    /// </summary>
    private (string clientId, string clientKey) GetCredentials()
    {
        var clientId = RegistryService.ReadValue("ClientId");
        var clientKey = RegistryService.ReadValue("ClientKey");
        return (clientId, clientKey);
    }

    /// <summary>
    /// Builds a new HttpClient for each request with the credentials and this machine's name as
    /// default headers; each caller disposes it with a using declaration.
    /// </summary>
    private HttpClient CreateApiClient()
    {
        var (clientId, clientKey) = GetCredentials();
        return new HttpClient
        {
            DefaultRequestHeaders =
            {
                { "pk-client-id", clientId },
                { "client-key", clientKey },
                { "pk-workstation", Environment.MachineName }
            }
        };
    }

    /// <summary>
    /// The base URL has trailing slashes removed because every configured path begins with one; a
    /// base of "host/" plus "/v5/x" gives "host/v5/x", not "host//v5/x".
    /// </summary>
    private string GetApiBaseUrl()
    {
        return (_configuration["Api:PkApiBaseUrl"] ?? "https://api.inventory-portal.example").TrimEnd('/');
    }

    /// <summary>
    /// Without a client ID this shows a warning and returns normally rather than throwing, so the
    /// caller carries on as after a successful load.
    /// </summary>
    private async Task LoadCompanyPreferencesAsync()
    {
        var (clientId, _) = GetCredentials();
        if (string.IsNullOrEmpty(clientId))
        {
            MessageBox.Show("Please configure Client ID and Key first.", "Configuration Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var path = _configuration["Api:PkApiInvoicePreferenceV2Path"] ?? "/v5/invoice-preference-v2";
        var url = $"{GetApiBaseUrl()}{path}";

        using var client = CreateApiClient();
        var response = await client.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync();
            // Matching ignores case, so JSON property names need not match the model's casing.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON body of null gives an empty preference, and a missing supplier list gives an
            // empty one, so the code below never reads a null list.
            _companyPreference = JsonSerializer.Deserialize<InvoicePreferenceV2>(json, options) ?? new InvoicePreferenceV2();
            _suppliers = _companyPreference.Suppliers ?? new List<InvoicePreferenceSupplier>();
        }
        else
        {
            // A non-success response resets to empty preferences and fails the load, so the caller
            // shows the error instead of empty data that a save would post back.
            _companyPreference = new InvoicePreferenceV2();
            _suppliers = new List<InvoicePreferenceSupplier>();
            throw new HttpRequestException($"Failed to load company preferences. Code: {response.StatusCode}");
        }

        // The supplier list is rebuilt before the company fields are filled.
        RefreshSupplierDropdown();

        // With no client record, the bill-to and ship-to fields keep whatever they already held.
        if (_companyPreference.Client != null)
        {
            txtBillToName.Text = _companyPreference.Client.BillToName;
            txtBillToAddress1.Text = _companyPreference.Client.BillToAddress1;
            txtBillToAddress2.Text = _companyPreference.Client.BillToAddress2;
            txtBillToCity.Text = _companyPreference.Client.BillToCity;
            txtBillToZip.Text = _companyPreference.Client.BillToZip;
            cbBillToProvince.SelectedItem = _companyPreference.Client.BillToProvince;

            txtShipToName.Text = _companyPreference.Client.ShipToName;
            txtShipToAddress1.Text = _companyPreference.Client.ShipToAddress1;
            txtShipToAddress2.Text = _companyPreference.Client.ShipToAddress2;
            txtShipToCity.Text = _companyPreference.Client.ShipToCity;
            txtShipToZip.Text = _companyPreference.Client.ShipToZip;
            cbShipToProvince.SelectedItem = _companyPreference.Client.ShipToProvince;
        }
    }

    /// <summary>
    /// Rebuilds the supplier combo box from _suppliers plus a trailing "New Supplier..." entry,
    /// then picks the current supplier. The handler is detached while items are cleared and
    /// selected, so those changes do not rebind the form part-way; the form is bound once at the
    /// end instead.
    /// </summary>
    private void RefreshSupplierDropdown()
    {
        cbSuppliers.SelectionChanged -= cbSuppliers_SelectionChanged;
        cbSuppliers.Items.Clear();

        foreach (var s in _suppliers)
        {
            cbSuppliers.Items.Add(s);
        }

        var newSupplier = new InvoicePreferenceSupplier { CompanyName = "New Supplier..." };
        cbSuppliers.Items.Add(newSupplier);

        // Selection rule: the first supplier marked default, else the first supplier. For
        // suppliers A and B with B as default, the items are A, B, "New Supplier..." and B is
        // selected.
        if (_suppliers.Count > 0)
        {
            var defaultSupplier = _suppliers.FirstOrDefault(s => s.IsDefault);
            if (defaultSupplier != null)
            {
                cbSuppliers.SelectedItem = defaultSupplier;
                _currentSupplier = defaultSupplier;
            }
            else
            {
                cbSuppliers.SelectedIndex = 0;
                _currentSupplier = _suppliers[0];
            }
        }
        else
        {
            cbSuppliers.SelectedIndex = 0;
            _currentSupplier = newSupplier;
        }

        cbSuppliers.SelectionChanged += cbSuppliers_SelectionChanged;
        BindSupplierFields();
        UpdateSupplierButtonStates();
    }

    /// <summary>
    /// Choosing the "New Supplier..." entry binds a fresh, empty supplier with no Id, so a later
    /// save posts a new record and delete stays disabled.
    /// </summary>
    private void cbSuppliers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cbSuppliers.SelectedItem is InvoicePreferenceSupplier selected)
        {
            if (selected.CompanyName == "New Supplier...")
            {
                _currentSupplier = new InvoicePreferenceSupplier();
            }
            else
            {
                _currentSupplier = selected;
            }
            BindSupplierFields();
            UpdateSupplierButtonStates();
        }
    }

    /// <summary>
    /// Copies the current supplier's fields into the form. The tax name and rate are then derived
    /// from the selected province and the loaded tax table, not taken from the supplier's stored
    /// tax name or rate.
    /// </summary>
    private void BindSupplierFields()
    {
        if (_currentSupplier == null) return;

        txtCompanyName.Text = _currentSupplier.CompanyName;
        txtCompanyAddress1.Text = _currentSupplier.CompanyAddress1;
        txtCompanyAddress2.Text = _currentSupplier.CompanyAddress2;
        txtCompanyCity.Text = _currentSupplier.CompanyCity;
        txtCompanyZip.Text = _currentSupplier.CompanyZip;
        cbCompanyProvince.SelectedItem = _currentSupplier.CompanyProvince;
        txtCompanyPhone.Text = _currentSupplier.CompanyPhone;
        txtCompanyEmail.Text = _currentSupplier.CompanyEmail;
        txtCompanyTaxId.Text = _currentSupplier.SupplierTaxId;
        chkIsDefaultSupplier.IsChecked = _currentSupplier.IsDefault;
        SetCompanyTaxFields();
    }

    /// <summary>
    /// Saving is always allowed; delete needs a supplier that has a service-assigned Id.
    /// </summary>
    private void UpdateSupplierButtonStates()
    {
        btnSaveSupplier.IsEnabled = true;
        btnDeleteSupplier.IsEnabled = _currentSupplier != null && _currentSupplier.Id.HasValue;
    }

    /// <summary>
    /// With no client ID this returns quietly and leaves _taxes empty; the company load that
    /// follows shows the warning.
    /// </summary>
    private async Task LoadTaxesAsync()
    {
        var (clientId, _) = GetCredentials();
        if (string.IsNullOrEmpty(clientId)) return;

        try
        {
            var path = _configuration["Api:PkApiTaxPath"] ?? "/v4/tax-rate";
            var url = $"{GetApiBaseUrl()}{path}";

            using var client = CreateApiClient();
            var response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                _taxes = JsonSerializer.Deserialize<List<Tax>>(json, options) ?? new List<Tax>();
            }
            else
            {
                throw new HttpRequestException($"Failed to load taxes. Code: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            // A tax load failure is written to the console and fails the load, so no supplier is
            // shown, and then saved, with a blank tax name and rate.
            Console.WriteLine($"Error loading taxes: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Sums every tax whose province matches, ignoring case, and joins their non-blank names with
    /// commas. For two rows with province "ON", rates 5 and 8 and names "A" and "B", the result is
    /// ("A,B", 13). A blank province or no match gives ("", 0).
    /// </summary>
    private (string taxNames, double totalRate) GetTaxesForProvince(string? province)
    {
        if (string.IsNullOrWhiteSpace(province)) return ("", 0);

        var matchingTaxes = _taxes
            .Where(t => string.Equals(t.ProvinceState, province, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (!matchingTaxes.Any())
        {
            return ("", 0);
        }

        // Blank names are left out of the joined text, but their rates are still added to the
        // total.
        var taxNames = string.Join(",", matchingTaxes.Select(t => t.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
        var totalRate = matchingTaxes.Sum(t => t.Rate);

        return (taxNames, totalRate);
    }

    /// <summary>
    /// Fills the supplier tax name and rate from the selected province; when nothing matches, the
    /// rate shows "0.0".
    /// </summary>
    private void SetCompanyTaxFields()
    {
        var province = cbCompanyProvince.SelectedItem?.ToString() ?? "";
        var result = GetTaxesForProvince(province);

        if (result.totalRate > 0 || !string.IsNullOrEmpty(result.taxNames))
        {
            txtCompanyTaxName.Text = result.taxNames;
            // The rate is formatted with the current culture, the same culture double.TryParse
            // uses when the supplier is saved.
            txtCompanyTaxRate.Text = result.totalRate.ToString();
        }
        else
        {
            txtCompanyTaxName.Text = "";
            txtCompanyTaxRate.Text = "0.0";
        }
    }

    private void cbCompanyProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SetCompanyTaxFields();
    }

    /// <summary>
    /// Applies the same province-to-tax lookup to the local tab's tax fields.
    /// </summary>
    private void cbLocCompanyProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var province = cbLocCompanyProvince.SelectedItem?.ToString() ?? "";
        var result = GetTaxesForProvince(province);

        if (result.totalRate > 0 || !string.IsNullOrEmpty(result.taxNames))
        {
            txtLocCompanyTaxName.Text = result.taxNames;
            txtLocCompanyTaxRate.Text = result.totalRate.ToString();
        }
        else
        {
            txtLocCompanyTaxName.Text = "";
            txtLocCompanyTaxRate.Text = "0.0";
        }
    }

    /// <summary>
    /// Validates the name, copies the form onto the supplier, posts it, and on success reloads
    /// everything from the service so the list and selection reflect the stored data.
    /// </summary>
    private async void btnSaveSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtCompanyName.Text))
        {
            MessageBox.Show("Supplier Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            btnSaveSupplier.IsEnabled = false;

            // Fields are written onto the selected object itself, which is also the entry held in
            // _suppliers and the combo box.
            var supplierToSave = _currentSupplier ?? new InvoicePreferenceSupplier();
            supplierToSave.ClientId = GetCredentials().clientId;
            supplierToSave.CompanyName = txtCompanyName.Text.Trim();
            supplierToSave.CompanyAddress1 = txtCompanyAddress1.Text.Trim();
            supplierToSave.CompanyAddress2 = txtCompanyAddress2.Text.Trim();
            supplierToSave.CompanyCity = txtCompanyCity.Text.Trim();
            supplierToSave.CompanyZip = txtCompanyZip.Text.Trim();
            supplierToSave.CompanyProvince = cbCompanyProvince.SelectedItem?.ToString() ?? "";
            supplierToSave.CompanyPhone = txtCompanyPhone.Text.Trim();
            supplierToSave.CompanyEmail = txtCompanyEmail.Text.Trim();
            supplierToSave.SupplierTaxId = txtCompanyTaxId.Text.Trim();
            supplierToSave.SupplierTaxName = txtCompanyTaxName.Text.Trim();
            supplierToSave.IsDefault = chkIsDefaultSupplier.IsChecked ?? false;

            // If the rate text does not parse, the supplier keeps its previous SupplierTaxRate.
            if (double.TryParse(txtCompanyTaxRate.Text, out double rate))
            {
                supplierToSave.SupplierTaxRate = rate;
            }

            var path = _configuration["Api:PkApiInvoicePreferenceSupplierPath"] ?? "/v5/invoice-preference-supplier";
            var url = $"{GetApiBaseUrl()}{path}";

            using var client = CreateApiClient();
            var content = new StringContent(JsonSerializer.Serialize(supplierToSave), Encoding.UTF8, "application/json");
            var response = await client.PostAsync(url, content);

            if (response.IsSuccessStatusCode)
            {
                // A response body that parses as a whole number is taken as the record's Id; any
                // other body leaves Id unchanged.
                if (long.TryParse(await response.Content.ReadAsStringAsync(), out long newId))
                {
                    supplierToSave.Id = newId;
                }
                MessageBox.Show("Supplier saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // If this reload throws, the catch below shows the error after the success message
                // has already appeared.
                await LoadCompanyPreferencesAsync();
            }
            else
            {
                MessageBox.Show($"Failed to save supplier. Code: {response.StatusCode}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error saving supplier: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            UpdateSupplierButtonStates();
        }
    }

    /// <summary>
    /// Acts only on a supplier with an Id and only after the user confirms. The Id is appended to
    /// the supplier path, so Id 42 targets ".../invoice-preference-supplier/42".
    /// </summary>
    private async void btnDeleteSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSupplier == null || !_currentSupplier.Id.HasValue) return;

        var result = MessageBox.Show($"Are you sure you want to delete {_currentSupplier.CompanyName}?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            btnDeleteSupplier.IsEnabled = false;
            var path = _configuration["Api:PkApiInvoicePreferenceSupplierPath"] ?? "/v5/invoice-preference-supplier";
            var url = $"{GetApiBaseUrl()}{path}/{_currentSupplier.Id}";

            using var client = CreateApiClient();
            var response = await client.DeleteAsync(url);

            if (response.IsSuccessStatusCode)
            {
                MessageBox.Show("Supplier deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadCompanyPreferencesAsync();
            }
            else
            {
                MessageBox.Show($"Failed to delete supplier. Code: {response.StatusCode}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error deleting supplier: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            UpdateSupplierButtonStates();
        }
    }

    /// <summary>
    /// The first tab saves the company record to the service; any other tab saves the local
    /// registry copy.
    /// </summary>
    private async void btnSave_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsTabs.SelectedIndex == 0)
        {
            await SaveCompanyClientPreferenceAsync();
        }
        else
        {
            SaveLocalPreferences();
        }
    }

    /// <summary>
    /// Copies the bill-to and ship-to fields onto the loaded client record, or onto a new one when
    /// none was loaded, sets its client ID from the registry, and posts it. Nothing is reloaded
    /// afterwards, so the form keeps what was typed.
    /// </summary>
    private async Task SaveCompanyClientPreferenceAsync()
    {
        try
        {
            btnSaveCompany.IsEnabled = false;

            var client = _companyPreference.Client ?? new InvoicePreferenceClient();
            client.ClientId = GetCredentials().clientId;
            client.BillToName = txtBillToName.Text.Trim();
            client.BillToAddress1 = txtBillToAddress1.Text.Trim();
            client.BillToAddress2 = txtBillToAddress2.Text.Trim();
            client.BillToCity = txtBillToCity.Text.Trim();
            client.BillToZip = txtBillToZip.Text.Trim();
            client.BillToProvince = cbBillToProvince.SelectedItem?.ToString() ?? "";

            client.ShipToName = txtShipToName.Text.Trim();
            client.ShipToAddress1 = txtShipToAddress1.Text.Trim();
            client.ShipToAddress2 = txtShipToAddress2.Text.Trim();
            client.ShipToCity = txtShipToCity.Text.Trim();
            client.ShipToZip = txtShipToZip.Text.Trim();
            client.ShipToProvince = cbShipToProvince.SelectedItem?.ToString() ?? "";

            var path = _configuration["Api:PkApiInvoicePreferenceClientPath"] ?? "/v5/invoice-preference-client";
            var url = $"{GetApiBaseUrl()}{path}";

            using var httpClient = CreateApiClient();
            var content = new StringContent(JsonSerializer.Serialize(client), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(url, content);

            if (response.IsSuccessStatusCode)
            {
                MessageBox.Show("Company client preference saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Failed to save company preference. Code: {response.StatusCode}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error saving company preference: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnSaveCompany.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the current supplier fields and the company bill-to and ship-to fields into the local
    /// tab. Nothing is written to the registry until the local tab is saved.
    /// </summary>
    private void btnSyncLocal_Click(object sender, RoutedEventArgs e)
    {
        txtLocCompanyName.Text = txtCompanyName.Text;
        txtLocCompanyAddress1.Text = txtCompanyAddress1.Text;
        txtLocCompanyAddress2.Text = txtCompanyAddress2.Text;
        txtLocCompanyCity.Text = txtCompanyCity.Text;
        txtLocCompanyZip.Text = txtCompanyZip.Text;
        cbLocCompanyProvince.SelectedItem = cbCompanyProvince.SelectedItem;
        txtLocCompanyPhone.Text = txtCompanyPhone.Text;
        txtLocCompanyEmail.Text = txtCompanyEmail.Text;
        // Tax fields are copied after the province, so the copied values replace whatever a local
        // province selection handler computes.
        txtLocCompanyTaxId.Text = txtCompanyTaxId.Text;
        txtLocCompanyTaxName.Text = txtCompanyTaxName.Text;
        txtLocCompanyTaxRate.Text = txtCompanyTaxRate.Text;

        txtLocBillToName.Text = txtBillToName.Text;
        txtLocBillToAddress1.Text = txtBillToAddress1.Text;
        txtLocBillToAddress2.Text = txtBillToAddress2.Text;
        txtLocBillToCity.Text = txtBillToCity.Text;
        txtLocBillToZip.Text = txtBillToZip.Text;
        cbLocBillToProvince.SelectedItem = cbBillToProvince.SelectedItem;

        txtLocShipToName.Text = txtShipToName.Text;
        txtLocShipToAddress1.Text = txtShipToAddress1.Text;
        txtLocShipToAddress2.Text = txtShipToAddress2.Text;
        txtLocShipToCity.Text = txtShipToCity.Text;
        txtLocShipToZip.Text = txtShipToZip.Text;
        cbLocShipToProvince.SelectedItem = cbShipToProvince.SelectedItem;
    }

    /// <summary>
    /// Copies bill-to into ship-to once, at the moment of checking, and locks the ship-to controls.
    /// Later bill-to edits are not mirrored by this code, and unchecking unlocks the fields but
    /// keeps the copied values.
    /// </summary>
    private void chkShipToSameAsBillTo_CheckedChanged(object sender, RoutedEventArgs e)
    {
        bool isSame = chkShipToSameAsBillTo.IsChecked ?? false;
        if (isSame)
        {
            txtShipToName.Text = txtBillToName.Text;
            txtShipToAddress1.Text = txtBillToAddress1.Text;
            txtShipToAddress2.Text = txtBillToAddress2.Text;
            txtShipToCity.Text = txtBillToCity.Text;
            txtShipToZip.Text = txtBillToZip.Text;
            cbShipToProvince.SelectedItem = cbBillToProvince.SelectedItem;

            // Disabled controls still hold their text, so a save posts the copied ship-to values.
            txtShipToName.IsEnabled = false;
            txtShipToAddress1.IsEnabled = false;
            txtShipToAddress2.IsEnabled = false;
            txtShipToCity.IsEnabled = false;
            txtShipToZip.IsEnabled = false;
            cbShipToProvince.IsEnabled = false;
        }
        else
        {
            txtShipToName.IsEnabled = true;
            txtShipToAddress1.IsEnabled = true;
            txtShipToAddress2.IsEnabled = true;
            txtShipToCity.IsEnabled = true;
            txtShipToZip.IsEnabled = true;
            cbShipToProvince.IsEnabled = true;
        }
    }

    /// <summary>
    /// Applies the same one-time copy and locking to the local tab's ship-to fields.
    /// </summary>
    private void chkLocShipToSameAsBillTo_CheckedChanged(object sender, RoutedEventArgs e)
    {
        bool isSame = chkLocShipToSameAsBillTo.IsChecked ?? false;
        if (isSame)
        {
            txtLocShipToName.Text = txtLocBillToName.Text;
            txtLocShipToAddress1.Text = txtLocBillToAddress1.Text;
            txtLocShipToAddress2.Text = txtLocBillToAddress2.Text;
            txtLocShipToCity.Text = txtLocBillToCity.Text;
            txtLocShipToZip.Text = txtLocBillToZip.Text;
            cbLocShipToProvince.SelectedItem = cbLocBillToProvince.SelectedItem;

            txtLocShipToName.IsEnabled = false;
            txtLocShipToAddress1.IsEnabled = false;
            txtLocShipToAddress2.IsEnabled = false;
            txtLocShipToCity.IsEnabled = false;
            txtLocShipToZip.IsEnabled = false;
            cbLocShipToProvince.IsEnabled = false;
        }
        else
        {
            txtLocShipToName.IsEnabled = true;
            txtLocShipToAddress1.IsEnabled = true;
            txtLocShipToAddress2.IsEnabled = true;
            txtLocShipToCity.IsEnabled = true;
            txtLocShipToZip.IsEnabled = true;
            cbLocShipToProvince.IsEnabled = true;
        }
    }
}
