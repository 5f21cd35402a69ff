/*
 * Lists inventory match notifications newest first and opens the detail window for a
 * double-clicked row that has matches. The constructor turns each notification once into a display
 * row holding its upload id, a local timestamp and a short vehicle or match summary. The detail
 * window later uses that id to fetch the full result.
 */
using InventoryService.Models;
using InventoryService.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using InventoryMatchNotification = InventoryService.Models.InventoryMatchNotification;

namespace InventoryService.Views
{
    public partial class InventoryResultsWindow : Window
    {

        public InventoryResultsWindow(IReadOnlyList<InventoryMatchNotification> notifications)
        {
            InitializeComponent();
            WindowStateManager.Attach(this);
            // Rows are ordered by ReceivedAt, even though the displayed time prefers CreatedAt.
            ResultsListView.ItemsSource = notifications
                .OrderByDescending(n => n.ReceivedAt)
                .Select(n =>
                {
                    var vehicle = $"{n.Year} {n.Make} {n.Model}".Trim();
                    // With vehicle text and 3 matches the summary reads the vehicle followed by (3
                    // matches). Without vehicle text, 3 matches gives 3 matched parts, and 0 gives
                    // Estimate Monitored.
                    var info = !string.IsNullOrWhiteSpace(vehicle)
                        ? (n.MatchedPartsCount > 0 ? $"{vehicle} ({n.MatchedPartsCount} matches)" : vehicle)
                        : (n.MatchedPartsCount > 0 ? $"{n.MatchedPartsCount} matched parts" : "Estimate Monitored");
                    // CreatedAt is shown unless it holds the default value, in which case
                    // ReceivedAt is used, and either is converted to local time. Negative match
                    // counts are clamped to 0.
                    return new InventoryResultRow
                    {
                        Id = n.UploadId,
                        UpdatedAt = (n.CreatedAt == default ? n.ReceivedAt : n.CreatedAt).LocalDateTime,
                        EstimateFile = n.EstimateFile,
                        Vin = n.Vin,
                        VehicleInfo = info,
                        MatchedPartsCount = Math.Max(0, n.MatchedPartsCount)
                    };
                })
            .ToList();

        }

        private void ResultsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ResultsListView.SelectedItem is not null)
            {
                var item = (InventoryResultRow)ResultsListView.SelectedItem;
                // Rows with no matched parts do not open the detail window.
                if (item.MatchedPartsCount <= 0) return;
                var detailsWindow = new InventoryResultDetailWindow(item.Id, true);
                detailsWindow.Owner = this;
                detailsWindow.ShowDialog();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private sealed class InventoryResultRow
        {
            public long Id { get; set; }
            public DateTime UpdatedAt { get; set; }
            public string EstimateFile { get; set; } = string.Empty;
            public string Vin { get; set; } = string.Empty;
            public string VehicleInfo { get; set; } = string.Empty;
            public int MatchedPartsCount { get; set; }
        }
    }
}
