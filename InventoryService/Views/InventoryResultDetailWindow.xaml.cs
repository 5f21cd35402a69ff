/*
 * Shows one inventory match result. It fetches the result record from the cloud sync service and
 * fills the file, VIN and vehicle fields. It then builds one summary row per estimate line from
 * the match detail JSON, adding each line's description, quantity and part number from the
 * uploaded estimate JSON. Loading starts in the constructor and runs asynchronously, so the list
 * fills after the window appears. The parsed match data and the per-line dictionaries stay in
 * fields, and a row double-click reuses them to expand that line into match and vendor rows for a
 * modal MatchDetailWindow.
 */
using InventoryService.Models;
using InventoryService.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InventoryMatchNotification = InventoryService.Models.InventoryMatchNotification;

namespace InventoryService.Views
{
    public partial class InventoryResultDetailWindow : Window
    {
        /// <summary>
        /// Upload id from the constructor and the only key used to fetch the result record.
        /// </summary>
        private readonly long _resultId;
        private string _vin = "";
        private string _fileName = "";
        /// <summary>
        /// Match detail parsed from the response. It stays null until loading finishes, or when the
        /// detail text is blank, and then double-clicks do nothing.
        /// </summary>
        private EmsPartsMatchDto? _dto;
        private List<PartsSummaryItem> _summaryItems = new();
        /// <summary>
        /// Per-line values from the uploaded estimate, keyed by estimate line number; a repeated
        /// line number keeps the last item's values. They fill gaps in the match data for both
        /// summary rows and detail rows.
        /// </summary>
        private readonly Dictionary<int, string> _lineDescriptions = new();
        private readonly Dictionary<int, int> _lineQtys = new();
        private readonly Dictionary<int, string> _linePartNumbers = new();
        private readonly Dictionary<int, string> _lineCleanPns = new();

        public InventoryResultDetailWindow(long uploadId, bool loadFromPortal)
        {
            InitializeComponent();
            WindowStateManager.Attach(this);
            _resultId = uploadId;
            // LoadDetails is async void, so the constructor returns before the data arrives, and
            // its failures surface only as a message box.
            LoadDetails();
        }

        private async void LoadDetails()
        {
            try
            {
                var app = (App)Application.Current;
                var config = app.Configuration ?? throw new InvalidOperationException("Application configuration is not available.");
                var cloudSyncService = new CloudSyncService(config);
                var detailResponse = await cloudSyncService.GetInventoryResultDetailAsync(_resultId);
                // A null response leaves the fields empty and shows no message.
                if (detailResponse is null)
                    return;

                LoadDetailsFromPayload(
                    detailResponse.EstimateFile,
                    detailResponse.Vin,
                    detailResponse.Year,
                    detailResponse.Make,
                    detailResponse.Model,
                    detailResponse.Detail,
                    detailResponse.UploadPayload);
            }
            catch (Exception ex)
            {
                // Any exception lands here, including JSON errors thrown while parsing the
                // payloads. The window stays open with whatever was filled before the failure.
                MessageBox.Show($"Failed to load details: {ex.Message}");
            }
        }

        private void LoadDetailsFromPayload(string estimateFile, string vin, string year, string make, string model, string? detail, string? uploadPayload)
        {
            txtFile.Text = estimateFile;
            txtVin.Text = vin;
            // Null values become empty strings so the detail dialog receives a non-null VIN and
            // file name.
            _vin = vin ?? "";
            _fileName = estimateFile ?? "";
            // Trim removes the spaces left by missing year, make or model, so an all-blank vehicle
            // yields an empty field.
            txtVehicle.Text = $"{year} {make} {model}".Trim();

            if (!string.IsNullOrWhiteSpace(detail))
            {
                // Case-insensitive matching lets JSON property names differ in letter case from
                // the DTO properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                _dto = JsonSerializer.Deserialize<EmsPartsMatchDto>(detail, options);
            }

            Dictionary<long, int> partMatchQty = new();
            _lineDescriptions.Clear();
            if (!string.IsNullOrWhiteSpace(uploadPayload))
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var sentVehicle = JsonSerializer.Deserialize<EmsVehicleDto>(uploadPayload, options);
                if (sentVehicle?.PartsItemList is not null)
                {
                    if (_dto?.PnMapping is not null)
                    {
                        foreach (var part in sentVehicle.PartsItemList)
                        {
                            _lineDescriptions[part.LineNumber] = part.Desc;
                            _lineQtys[part.LineNumber] = part.Qty;
                            _linePartNumbers[part.LineNumber] = part.PartsNum;
                            _lineCleanPns[part.LineNumber] = part.CleanPn;
                            var cleanKey = string.IsNullOrWhiteSpace(part.CleanPn)
                                ? PartUtils.CleanPn(part.PartsNum)
                                : part.CleanPn;
                            if (_dto.PnMapping.TryGetValue(cleanKey, out var pkInfo) && pkInfo.Id is long partId)
                            {
                                partMatchQty[partId] = (partMatchQty.TryGetValue(partId, out var existing) ? existing : 0) + part.Qty;
                            }
                        }
                    }
                    else
                    {
                        foreach (var part in sentVehicle.PartsItemList)
                        {
                            _lineDescriptions[part.LineNumber] = part.Desc;
                            _lineQtys[part.LineNumber] = part.Qty;
                            _linePartNumbers[part.LineNumber] = part.PartsNum;
                            _lineCleanPns[part.LineNumber] = part.CleanPn;
                        }
                    }
                }
            }

            if (_dto?.Parts is not null)
            {
                var summary = new List<PartsSummaryItem>();
                foreach (var kvp in _dto.Parts)
                {
                    // Only entries whose key parses as an integer line number become rows; other
                    // keys are skipped silently.
                    if (!int.TryParse(kvp.Key, out var lineNumber))
                        continue;
                    var info = kvp.Value;

                    var desc = "";
                    // TryGetValue sets desc to null when the line is absent from the payload,
                    // which overwrites the empty initializer. The IsNullOrEmpty check when the row
                    // is built turns that back into an empty description.
                    _lineDescriptions.TryGetValue(lineNumber, out desc);

                    // Resolve part number from matching parts if available, otherwise from upload payload
                    string partNumber = "";
                    if (info.MatchResult is not null && info.MatchResult.Count > 0)
                    {
                        // The part number comes from the first match's full part number, then its
                        // cleaned form, then the same pair from the first vendor part. For
                        // example, a first match with no part number and clean number ABC123 gives
                        // ABC123.
                        partNumber = info.MatchResult[0].PartsNumber ?? info.MatchResult[0].CleanPn ?? "";
                    }
                    else if (info.VendorParts is not null && info.VendorParts.Count > 0)
                    {
                        partNumber = info.VendorParts[0].PartsNumber ?? info.VendorParts[0].CleanPn ?? "";
                    }
                    // Inventory matches and vendor parts are counted together, so two matches and
                    // one vendor part give 3.
                    var totalCount = (info.MatchResult?.Count ?? 0) + (info.VendorParts?.Count ?? 0);
                    var qty = _lineQtys.TryGetValue(lineNumber, out var lineQty) ? lineQty : 0;
                    // A zero quantity from the payload, or a line absent from it, falls back to
                    // the first match's quantity.
                    if (qty == 0)
                    {
                        if (info.MatchResult is not null && info.MatchResult.Count > 0)
                            qty = info.MatchResult[0].Qty ?? 0;
                        else if (info.VendorParts is not null && info.VendorParts.Count > 0)
                            qty = info.VendorParts[0].Qty ?? 0;
                    }
                    // Only when no match or vendor part supplies a number does the row fall back
                    // to the uploaded estimate's part number. It is empty if that line was not
                    // uploaded.
                    var pnToUse = !string.IsNullOrEmpty(partNumber) ? partNumber : (_linePartNumbers.TryGetValue(lineNumber, out var lpn) ? lpn : "");
                    summary.Add(new PartsSummaryItem
                    {
                        LineNumber = lineNumber,
                        PartsNumber = pnToUse,
                        Description = !string.IsNullOrEmpty(desc) ? desc : "",
                        MatchCount = totalCount,
                        Qty = qty
                    });
                }
                _summaryItems = summary.OrderBy(p => p.LineNumber).ToList();
                PartsListView.ItemsSource = _summaryItems;
            }
        }

        private void PartsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (PartsListView.SelectedItem is PartsSummaryItem item && _dto is not null)
            {
                if (_dto.Parts is null) return;
                var detailItems = new List<MatchDetailItem>();

                // Parts is keyed by line number as text, so the row's integer is formatted back
                // into a string for the lookup.
                if (_dto.Parts.TryGetValue(item.LineNumber.ToString(), out var info))
                {
                    if (info.MatchResult is not null)
                    {
                        foreach (var m in info.MatchResult)
                        {
                            var name = "";
                            var contact = "";
                            // Name and contact stay empty when the match has no client id or the
                            // id is not in Clients.
                            if (!string.IsNullOrWhiteSpace(m.ClientId) &&
                                _dto.Clients.TryGetValue(m.ClientId, out var clientInfo))
                            {
                                name = clientInfo.ClientName;
                                // Contact is the number alone when no contact person is given;
                                // otherwise it is person and number joined by a space, then
                                // trimmed.
                                contact = string.IsNullOrWhiteSpace(clientInfo.ContactPerson) ? clientInfo.ContactNumber : (clientInfo.ContactPerson + " " + clientInfo.ContactNumber).Trim();
                            }

                            var source = m.InventorySource ?? "UNKNOWN";
                            // A row is direct when its inventory source equals any DirectInvoice
                            // entry, ignoring case. A match with no source is tested as UNKNOWN.
                            var isDirect = _dto.DirectInvoice.Any(di => di.Equals(source, StringComparison.OrdinalIgnoreCase));
                            var hasPhoto = false;
                            if (_dto.InventoryWithPicture is not null &&
                                _dto.InventoryWithPicture.TryGetValue(item.LineNumber.ToString(), out var photoIds))
                            {
                                // Photo ids are grouped by line number, and a match without an
                                // inventory id never counts as having a photo.
                                hasPhoto = m.InventoryId.HasValue && photoIds.Contains(m.InventoryId.Value);
                            }

                            var desc = "";
                            _lineDescriptions.TryGetValue(item.LineNumber, out desc);

                            // The description from the uploaded estimate wins; without one, the
                            // match's part names are joined with commas.
                            detailItems.Add(new MatchDetailItem
                            {
                                IsDirect = isDirect,
                                HasPhoto = hasPhoto,
                                InventoryId = m.InventoryId,
                                PnId = m.PnId,
                                PartNumber = m.PartsNumber ?? m.CleanPn ?? "",
                                PartDescription = !string.IsNullOrEmpty(desc) ? desc : (m.PartsNames is not null ? string.Join(", ", m.PartsNames) : ""),
                                Source = source,
                                Name = name,
                                Contact = contact,
                                Qty = m.Qty ?? 0,
                                Price = (decimal)(m.ListPrice ?? 0),
                                Cost = (decimal)(m.Cost ?? 0),
                                Location = m.Location ?? ""
                            });
                        }
                    }

                    if (info.VendorParts is not null)
                    {
                        foreach (var v in info.VendorParts)
                        {
                            var vendorName = "";
                            var vendorContact = "";
                            // Vendors is keyed by vendor id as text, so the numeric id is
                            // formatted for the lookup.
                            if (v.VendorId.HasValue &&
                                _dto.Vendors.TryGetValue(v.VendorId.Value.ToString(), out var vendorInfo))
                            {
                                vendorName = vendorInfo.VendorName;
                                vendorContact = string.IsNullOrWhiteSpace(vendorInfo.ContactPerson) ? vendorInfo.ContactNumber : (vendorInfo.ContactPerson + " " + vendorInfo.ContactNumber).Trim();
                            }

                            // The vendor's own source, defaulting to VENDOR, only decides the
                            // direct flag; the Source column of vendor rows is always VENDOR.
                            var source = v.InventorySource ?? "VENDOR";
                            var isDirect = _dto.DirectInvoice.Any(di => di.Equals(source, StringComparison.OrdinalIgnoreCase));
                            var hasPhoto = false;
                            if (_dto.InventoryWithPicture is not null &&
                                _dto.InventoryWithPicture.TryGetValue(item.LineNumber.ToString(), out var vendorPhotoIds))
                            {
                                hasPhoto = v.InventoryId.HasValue && vendorPhotoIds.Contains(v.InventoryId.Value);
                            }

                            var desc = "";
                            _lineDescriptions.TryGetValue(item.LineNumber, out desc);

                            detailItems.Add(new MatchDetailItem
                            {
                                IsDirect = isDirect,
                                HasPhoto = hasPhoto,
                                InventoryId = v.InventoryId,
                                PnId = v.PnId,
                                PartNumber = v.PartsNumber ?? v.CleanPn ?? "",
                                PartDescription = !string.IsNullOrEmpty(desc) ? desc : (v.PartsNames is not null ? string.Join(", ", v.PartsNames) : ""),
                                Source = "VENDOR",
                                Name = vendorName,
                                Contact = vendorContact,
                                Qty = v.Qty ?? 0,
                                Price = (decimal)(v.ListPrice ?? 0),
                                Cost = (decimal)(v.Cost ?? 0),
                                Location = v.Location ?? ""
                            });
                        }
                    }
                }

                // A line with neither matches nor vendor parts, or whose key is not found, ends
                // with a message instead of an empty dialog.
                if (detailItems.Count == 0)
                {
                    MessageBox.Show("No match details found for this part.");
                    return;
                }

                // The dialog gets the summary row's part number, description and quantity plus
                // this window's VIN and file name. ShowDialog blocks until the dialog closes.
                var dialog = new MatchDetailWindow(item.PartsNumber, item.Description, detailItems, _vin, _fileName, item.Qty);
                dialog.Owner = this;
                dialog.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Row bound to PartsListView: one estimate line with its chosen part number, description,
    /// combined match count and quantity.
    /// </summary>
    public class PartsSummaryItem
    {
        public int LineNumber { get; set; }
        public string PartsNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int MatchCount { get; set; }
        public int Qty { get; set; }
    }
}
