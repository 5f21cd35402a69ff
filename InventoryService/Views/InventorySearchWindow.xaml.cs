/*
 * Lets the user search the portal's inventory match results by date range, VIN, year, make, model
 * and status flags, lists them, and opens a detail window for a matched row on double-click.
 * Search_Click checks the dates with ValidateDates, builds a request capped at 1000 rows and calls
 * the cloud sync service. It then binds the results and passes them to RefreshDropdowns, which
 * rebuilds the year, make and model choices from that same set while keeping what the user had
 * entered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using InventoryService.Models;
using InventoryService.Services;

namespace InventoryService.Views
{
    public partial class InventorySearchWindow : Window
    {
        /// <summary>
        /// Set while RefreshDropdowns replaces the combo lists, so a nested call, such as one from
        /// an event raised by that replacement, returns at once instead of rebuilding mid-update.
        /// </summary>
        private bool _isUpdatingDropdowns;

        public InventorySearchWindow()
        {
            InitializeComponent();
            WindowStateManager.Attach(this);
            InitializeFilters();
        }

        private void InitializeFilters()
        {
            // The default range is the last 30 days up to today.
            dpEnd.SelectedDate = DateTime.Today;
            dpStart.SelectedDate = DateTime.Today.AddDays(-30);
        }

        private void RefreshDropdowns(IEnumerable<InventoryResultSummary> results)
        {
            if (_isUpdatingDropdowns)
                return;

            _isUpdatingDropdowns = true;
            try
            {
                // Materialised once because the list is walked three times below. Years are never
                // narrowed, makes are narrowed by the chosen year, and models by year and make.
                // Example: rows (2019, Ford, F150), (2020, Ford, Focus) and (2020, Honda, Civic)
                // with year 2020 and make Ford give years 2019 and 2020, makes Ford and Honda, and
                // the model Focus only.
                var resultList = results.ToList();
                var selectedYear = cbYear.Text?.Trim() ?? string.Empty;
                var selectedMake = cbMake.Text?.Trim() ?? string.Empty;

                var newYears = resultList
                    .Where(r => !string.IsNullOrWhiteSpace(r.Year))
                    .Select(r => r.Year)
                    .Distinct()
                    .OrderBy(y => y)
                    .ToList();

                var newMakes = resultList
                    .Where(r => string.IsNullOrEmpty(selectedYear) || r.Year == selectedYear)
                    .Where(r => !string.IsNullOrWhiteSpace(r.Make))
                    .Select(r => r.Make)
                    .Distinct()
                    .OrderBy(m => m)
                    .ToList();

                var newModels = resultList
                    .Where(r => string.IsNullOrEmpty(selectedYear) || r.Year == selectedYear)
                    .Where(r => string.IsNullOrEmpty(selectedMake) || r.Make == selectedMake)
                    .Where(r => !string.IsNullOrWhiteSpace(r.Model))
                    .Select(r => r.Model)
                    .Distinct()
                    .OrderBy(m => m)
                    .ToList();

                // The raw texts are captured before ItemsSource is replaced and written back
                // afterwards, so what the user typed or picked stays in each box even when it is
                // not in the new list.
                var currentYear = cbYear.Text;
                var currentMake = cbMake.Text;
                var currentModel = cbModel.Text;

                cbYear.ItemsSource = newYears;
                cbMake.ItemsSource = newMakes;
                cbModel.ItemsSource = newModels;

                if (!string.IsNullOrEmpty(currentYear)) cbYear.Text = currentYear;
                if (!string.IsNullOrEmpty(currentMake)) cbMake.Text = currentMake;
                if (!string.IsNullOrEmpty(currentModel)) cbModel.Text = currentModel;
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the results already bound in Search_Click stay
                // visible.
                AppLogger.Error("Failed to update portal search dropdown data", ex);
            }
            finally
            {
                _isUpdatingDropdowns = false;
            }
        }

        private void OnFilterChanged(object sender, EventArgs e)
        {
        }

        private void OnVinTextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateDates())
                return;

            try
            {
                txtStatus.Text = "Searching portal...";

                // Dates lose their time part, empty text is sent as an empty string, and unchecked
                // or indeterminate boxes count as false.
                var request = new InventoryResultSearchRequest
                {
                    StartDate = dpStart.SelectedDate?.Date,
                    EndDate = dpEnd.SelectedDate?.Date,
                    Vin = txtVin.Text?.Trim() ?? string.Empty,
                    Year = cbYear.Text?.Trim() ?? string.Empty,
                    Make = cbMake.Text?.Trim() ?? string.Empty,
                    Model = cbModel.Text?.Trim() ?? string.Empty,
                    IncludeNoMatches = chkIncludeNoMatches.IsChecked ?? false,
                    IncludeFailed = chkIncludeFailed.IsChecked ?? false,
                    Limit = 1000
                };

                var app = (App)Application.Current;
                // Missing configuration throws here and is handled by the catch below like any
                // other failed search.
                var syncService = new CloudSyncService(app.Configuration
                    ?? throw new InvalidOperationException("Application configuration is not available."));
                var response = await syncService.SearchInventoryResultsAsync(request);
                // A null response is treated as zero results, which shows the no-results text.
                var results = response?.Results ?? new List<InventoryResultSummary>();

                ResultsListView.ItemsSource = results;
                NoResultsText.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                RefreshDropdowns(results);

                // Example: 1000 rows with Limited true reads "Found 1000 results (limited)".
                txtStatus.Text = results.Count == 0
                    ? "No matching results found"
                    : $"Found {results.Count} results{(response?.Limited == true ? " (limited)" : "")}";
            }
            catch (Exception ex)
            {
                AppLogger.Error("Portal inventory search failed", ex);
                // Clears the list and hides the no-results text so that no stale rows remain after
                // an error.
                ResultsListView.ItemsSource = null;
                NoResultsText.Visibility = Visibility.Collapsed;
                MessageBox.Show("Search failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                txtStatus.Text = "Search failed";
            }
        }

        private bool ValidateDates()
        {
            if (dpStart.SelectedDate == null || dpEnd.SelectedDate == null)
            {
                MessageBox.Show("Please select both a start and end date.", "Invalid Dates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Equal dates pass, which allows a single-day search.
            if (dpStart.SelectedDate.Value > dpEnd.SelectedDate.Value)
            {
                MessageBox.Show("Start date cannot be after end date.", "Invalid Dates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        private void ResultsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only rows with at least one matched part or a found match open the detail window.
            // ShowDialog blocks this window until that window closes.
            if (ResultsListView.SelectedItem is InventoryResultSummary item && (item.MatchedPartsCount > 0 || item.IsMatchFound))
            {
                var detailWindow = new InventoryResultDetailWindow(item.Id, true)
                {
                    Owner = this
                };
                detailWindow.ShowDialog();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
