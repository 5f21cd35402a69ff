/*
 * Connects an inventory scanner to a tray icon. Each estimate the scanner finds matches for is
 * stored as a notification, and the tray tooltip, icon and balloon tips follow the store's counts.
 * Start builds a folder monitor and a periodic full-scan timer from the scanner, then starts a
 * 10-second watch timer. Stop tears them down, and Restart runs Stop then Start. The watch timer
 * re-reads the counts and shows a summary balloon in three cases: the count grew, a snooze ended
 * with a notice pending, or the repeat interval passed. UI work goes through the WPF dispatcher
 * because the timer callbacks run off the UI thread.
 */
using System.IO;
using System.Drawing;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using InventoryShared;
using InventoryService.Models;
using Application = System.Windows.Application;

namespace InventoryService.Services
{
    public class InventoryBackgroundService
    {
        private readonly IConfiguration _config;
        private readonly NotifyIcon _trayIcon;
        private readonly ToolStripMenuItem _statusMenu;
        private readonly ToolStripMenuItem _inventoryMenu;
        private readonly System.Timers.Timer _watchTimer;
        private readonly System.Drawing.Icon _normalIcon;
        /// <summary>
        /// Null when the file is missing or fails to load; the tray then falls back to the normal
        /// icon.
        /// </summary>
        private readonly System.Drawing.Icon? _alertIcon;
        private readonly System.Drawing.Icon? _errorIcon;
        private readonly InventoryScanner _scanner;
        /// <summary>
        /// Created by Start, then disposed and set to null by Stop, so each Start gets a fresh one.
        /// </summary>
        private RealtimeFolderMonitor? _folderMonitor;
        private System.Threading.Timer? _scanTimer;

        /// <summary>
        /// Set by the scanner's OnError handler and cleared by both Start and ResetCounters.
        /// </summary>
        public bool HasError { get; private set; }
        public string? LastErrorMessage { get; private set; }

        /// <summary>
        /// Number of stored notifications, one per estimate with matches.
        /// RefreshCloudNotificationCounts recomputes it from a snapshot rather than counting up.
        /// </summary>
        private int _cloudMatchesCount = 0;
        public int CloudMatchesCount => _cloudMatchesCount;
        public bool HasCloudMatches => _cloudMatchesCount > 0;
        private readonly InventoryNotificationStore _notificationStore = new InventoryNotificationStore();

        private int _cloudMatchedPartsCount = 0;
        /// <summary>
        /// Set when a notice was due but suppressed by the snooze; the watch timer shows it once
        /// SnoozeUntil has passed.
        /// </summary>
        private bool _hasSnoozedNotificationPending = false;

        /// <summary>
        /// DateTime.MinValue means no snooze, because DateTime.Now is never earlier than it.
        /// </summary>
        public DateTime SnoozeUntil { get; set; } = DateTime.MinValue;
        /// <summary>
        /// MinValue makes the repeat check pass at once, since (Now - MinValue).TotalMinutes is
        /// enormous.
        /// </summary>
        private DateTime _lastNotificationTime = DateTime.MinValue;

        public InventoryBackgroundService(
            IConfiguration config,
            NotifyIcon trayIcon,
            ToolStripMenuItem statusMenu,
            ToolStripMenuItem inventoryMenu)
        {
            _config = config;
            _trayIcon = trayIcon;
            _statusMenu = statusMenu;
            _inventoryMenu = inventoryMenu;

            // Whatever icon the tray had at construction; it is restored whenever the match count
            // is zero.
            _normalIcon = _trayIcon.Icon;
            try
            {
                string alertPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon_alert.png");
                if (File.Exists(alertPath))
                {
                    // The bitmap is disposed once its icon handle has been taken.
                    using var bmp = new Bitmap(alertPath);
                    _alertIcon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
                }

                string errorPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon_error.png");
                if (File.Exists(errorPath))
                {
                    using var bmp = new Bitmap(errorPath);
                    _errorIcon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch (Exception ex)
            {
                // A failed load only logs and leaves the icon null; construction carries on.
                AppLogger.Error("Icon load error", ex);
            }

            // Fires every 10000 ms, i.e. every 10 seconds, until Stop.
            _watchTimer = new System.Timers.Timer(10000);
            _watchTimer.Elapsed += WatchTimer_Elapsed;

            _scanner = new InventoryScanner(_config);
            _scanner.OnEstimateProcessed += HandleEstimateProcessed;
            // Only the latest error is kept, as "title: message"; each new one overwrites the
            // last.
            _scanner.OnError += (title, message) =>
            {
                HasError = true;
                LastErrorMessage = $"{title}: {message}";
            };
        }

        public void Start()
        {
            // Stop does not clear the store, so a restart picks up the existing counts. With
            // _lastNotificationTime reset, matches still stored are announced again on the first
            // tick if repeats are enabled.
            RefreshCloudNotificationCounts();
            _lastNotificationTime = DateTime.MinValue;
            _watchTimer.Start();

            // The folders are read on every start, so a restart after Configuration watches the
            // folders saved since.
            HasError = false;
            LastErrorMessage = null;
            _folderMonitor = new RealtimeFolderMonitor(_scanner.GetMonitoredFolders());
            // Each file group the monitor reports is processed on its own, without waiting for the
            // next full scan.
            _folderMonitor.OnFileGroupReadyAsync += async linFile => await _scanner.ProcessSingleFileAsync(linFile);
            // A full scan now, then every ScanInterval minutes, catches what the file events missed.
            _scanTimer = new System.Threading.Timer(_ => _ = _scanner.RunScanAsync(), null, TimeSpan.Zero, TimeSpan.FromMinutes(GetScanIntervalFromRegistry()));
            // Runs once per Start and is not awaited.
            _ = _scanner.RunCleanupAsync();

            UpdateStatusUI("Running (UI)");
            UpdateTrayIconTooltip();
        }

        public void Stop()
        {
            // The notification store and counts are left as they are.
            _watchTimer.Stop();
            _scanTimer?.Dispose();
            _scanTimer = null;
            _folderMonitor?.Dispose();
            _folderMonitor = null;
            UpdateStatusUI("Stopped");
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        private void WatchTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Elapsed handlers are synchronous, so the check is started without awaiting; its
            // exceptions are caught and logged inside it.
            _ = CheckForNewResultsAsync();
        }

        private async Task CheckForNewResultsAsync()
        {
            try
            {
                // Example: the count goes from 2 to 3 and a summary balloon shows. If it is
                // snoozed, ShowNotification returns false and the notice is marked pending.
                // HandleEstimateProcessed recounts right after adding, so its own additions are
                // often already included in prevCount.
                int prevCount = _cloudMatchesCount;
                RefreshCloudNotificationCounts();

                if (_cloudMatchesCount > prevCount)
                {
                    UpdateTrayIconTooltip();
                    if (ShowNotification())
                    {
                        _lastNotificationTime = DateTime.Now;
                        _hasSnoozedNotificationPending = false;
                    }
                    else
                    {
                        _hasSnoozedNotificationPending = true;
                    }
                }

                // A pending post-snooze notice takes priority; otherwise, if repeats are enabled,
                // the existing matches are announced again each interval.
                if (_cloudMatchesCount > 0)
                {
                    if (_hasSnoozedNotificationPending && DateTime.Now >= SnoozeUntil)
                    {
                        // If this fails, the pending flag stays set and the next tick tries again.
                        if (ShowNotification())
                        {
                            _lastNotificationTime = DateTime.Now;
                            _hasSnoozedNotificationPending = false;
                        }
                    }
                    else if (GetEnableRepeatNotificationFromRegistry())
                    {
                        int interval = GetRepeatNotificationIntervalFromRegistry();
                        // Example: interval 10, last notice at 09:00, tick at 09:10:05 gives 10.08
                        // minutes, which is at least 10, so it shows.
                        if ((DateTime.Now - _lastNotificationTime).TotalMinutes >= interval)
                        {
                            if (ShowNotification())
                            {
                                _lastNotificationTime = DateTime.Now;
                                _hasSnoozedNotificationPending = false;
                            }
                            else
                            {
                                _hasSnoozedNotificationPending = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Notification watch error", ex);
            }

        }

        private bool ShowNotification()
        {
            // Returning false lets callers mark the notice pending rather than lose it.
            if (DateTime.Now < SnoozeUntil)
            {
                return false;
            }

            if (_cloudMatchesCount <= 0)
            {
                return false;
            }

            // Invoke blocks until the balloon call has run on the UI thread; the counts are read
            // inside it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                int cloudCount = _cloudMatchesCount;
                int cloudParts = _cloudMatchedPartsCount;
                _trayIcon.ShowBalloonTip(3000, "Matching Parts Found", $"Found matches for {cloudCount} estimates ({cloudParts} parts). Click to view.", ToolTipIcon.Info);
            });
            return true;
        }

        public void HandleEstimateProcessed(string fileName, VehicleHeader? header, bool isMatchFound, int matchedPartsCount)
        {
            // Only estimates with a match and a positive part count become notifications.
            if (!isMatchFound || matchedPartsCount <= 0)
            {
                return;
            }

            // A null header leaves the vehicle fields as empty strings.
            var notification = new InventoryMatchNotification
            {
                EventType = "INVENTORY_MATCH_FOUND",
                EstimateFile = fileName,
                Vin = header?.Vin ?? "",
                Year = header?.Year ?? "",
                Make = header?.Make ?? "",
                Model = header?.Model ?? "",
                MatchedPartsCount = matchedPartsCount,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            };

            _notificationStore.Add(notification);

            // Recounting from the store keeps the tooltip, the icon and the watch timer's growth
            // check in step with what was just added.
            RefreshCloudNotificationCounts();
            UpdateTrayIconTooltip();

            // Unlike the watch timer's summary, this balloon names the single file and vehicle.
            if (DateTime.Now >= SnoozeUntil)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Trim drops spaces left by missing parts: Year "2019", Make "Ford", Model
                    // null gives "2019 Ford".
                    string vehicle = $"{header?.Year} {header?.Make} {header?.Model}".Trim();
                    string vinSuffix = string.IsNullOrWhiteSpace(header?.Vin) ? "" : " - VIN: " + header.Vin;
                    _trayIcon.ShowBalloonTip(3000,
                        "Matching Parts Found",
                        $"Found {matchedPartsCount} matching parts for {fileName} ({vehicle}){vinSuffix}",
                        ToolTipIcon.Info);
                });
                // The repeat reminder now waits a full interval from this balloon.
                _lastNotificationTime = DateTime.Now;
            }
            else
            {
                // Shown by the watch timer once the snooze ends.
                _hasSnoozedNotificationPending = true;
            }
        }

        /// <summary>
        /// Clears every stored notification and notification state, so the watch timer stays silent
        /// until new matches arrive.
        /// </summary>
        public void ResetCounters()
        {
            _cloudMatchesCount = 0;
            _cloudMatchedPartsCount = 0;
            _notificationStore.Clear();
            _lastNotificationTime = DateTime.MinValue;
            _hasSnoozedNotificationPending = false;
            // The error was just shown, so it no longer holds back the match results.
            HasError = false;
            UpdateTrayIconTooltip();
        }

        public IReadOnlyList<InventoryMatchNotification> GetCloudNotifications()
        {
            return _notificationStore.Snapshot();
        }

        private void UpdateTrayIconTooltip()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                int cloudCount = _cloudMatchesCount;
                int cloudParts = _cloudMatchedPartsCount;
                string shortTooltip = $"Estimate Monitor: {cloudCount} files, {cloudParts} parts";
                // Keeps the tooltip to 63 characters at most: longer text becomes its first 60
                // plus "...", 63 in all.
                _trayIcon.Text = shortTooltip.Length > 63 ? shortTooltip.Substring(0, 60) + "..." : shortTooltip;

                // The alert icon appears only when there are matches and it was loaded.
                _trayIcon.Icon = cloudCount > 0 ? (_alertIcon ?? _normalIcon) : _normalIcon;
            });
        }

        private void RefreshCloudNotificationCounts()
        {
            IReadOnlyList<InventoryMatchNotification> cloudNotifications = _notificationStore.Snapshot();
            _cloudMatchesCount = cloudNotifications.Count;
            // Negative part counts are counted as zero, so they can't lower the total.
            _cloudMatchedPartsCount = cloudNotifications.Sum(n => Math.Max(0, n.MatchedPartsCount));
        }

        private void UpdateStatusUI(string status)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _statusMenu.Text = "Status: " + status;
            });
        }

        public static int GetRetentionDaysFromRegistry()
        {
            return RegistryService.GetRetentionDaysFromRegistry();
        }

        private bool GetEnableRepeatNotificationFromRegistry()
        {
            try
            {
                string? val = RegistryService.ReadValue("EnableRepeatNotification");
                // Blank, missing or unreadable values mean enabled; otherwise only "1" or "true"
                // in any case enable it, so "0" or "yes" disable it.
                if (string.IsNullOrWhiteSpace(val)) return true;
                return val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The Configuration window keeps ScanInterval between 10 and 30 minutes; anything else
        /// counts as the default 10.
        /// </summary>
        private int GetScanIntervalFromRegistry()
        {
            string? val = RegistryService.ReadValue("ScanInterval");
            return int.TryParse(val, out int interval) && interval >= 10 && interval <= 30 ? interval : 10;
        }

        private int GetRepeatNotificationIntervalFromRegistry()
        {
            try
            {
                string? val = RegistryService.ReadValue("RepeatNotificationInterval");
                // Only positive integers are used; 0, negatives, text or a failed read give 10
                // minutes.
                if (int.TryParse(val, out int interval) && interval > 0)
                {
                    return interval;
                }
            }
            catch { }
            return 10;
        }
    }
}
