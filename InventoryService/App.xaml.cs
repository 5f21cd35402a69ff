/*
 * Runs a tray-resident WPF application and wires its parts together at startup. It picks an
 * environment name, starts logging, launches a companion engine process if none is running, loads
 * configuration and initializes the database context once, then builds the tray menu and icon. A
 * background service receives the tray icon and two menu items, and a cloud notification listener
 * runs on a pool thread under a cancellation source that OnExit cancels. Tray and balloon clicks
 * show either the background service's last error or its cloud matches, then reset its counters. A
 * registry watcher thread sends mandatory-update notices back to the UI dispatcher, which
 * announces each new version once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using Serilog;
using Microsoft.Extensions.Configuration;
using InventoryService.Services;
using MessageBox = System.Windows.MessageBox;

namespace InventoryService
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Win32 registry change notification; with asynchronous set to true it returns at once and
        /// signals hEvent on the next matching change, returning zero on success or a Win32 error
        /// code otherwise.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
            bool watchSubtree,
            uint notifyFilter,
            Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
            bool asynchronous);

        /// <summary>
        /// Created in OnStartup and handed to the background service; OnExit hides it before
        /// disposing it so the icon does not stay behind in the notification area.
        /// </summary>
        private NotifyIcon? _trayIcon;
        private InventoryBackgroundService? _backgroundService;
        /// <summary>
        /// Signals the cloud listener started in OnStartup to stop; OnExit cancels it but does not
        /// wait on the listener task.
        /// </summary>
        private CancellationTokenSource? _sqsListenerCancellation;
        private Task? _sqsListenerTask;
        /// <summary>
        /// Ends the registry watcher's wait in WatchMandatoryUpdateRegistry; created in
        /// StartMandatoryUpdateNoticeWatcher and cancelled first in OnExit.
        /// </summary>
        private CancellationTokenSource? _mandatoryUpdateNoticeCancellation;
        /// <summary>
        /// Last mandatory-update version shown to the user, so repeated registry notifications for
        /// the same version raise no second dialog; null until the first notice, so the first valid
        /// version is always shown.
        /// </summary>
        private string? _announcedMandatoryUpdateVersion;
        private IConfiguration? _configuration;
        private PortalService? _portalService;
        /// <summary>
        /// Single-instance window references; each window's Closed handler clears its field, so the
        /// matching Show method can tell whether to reuse the window or create a new one.
        /// </summary>
        private Views.InventorySearchWindow? _inventorySearchWindow;
        private Views.InventoryResultsWindow? _inventoryResultsWindow;
        private Views.InvoiceHistoryWindow? _invoiceHistoryWindow;

        /// <summary>
        /// Null until OnStartup builds the configuration.
        /// </summary>
        public IConfiguration? Configuration => _configuration;
        public PortalService? PortalService => _portalService;

        public App()
        {
            // Registered in the constructor so both handlers already cover exceptions thrown
            // anywhere in OnStartup.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // not logged.
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
                AppLogger.Error("Fatal AppDomain exception", ex);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Error("Fatal unhandled UI exception", e.Exception);
            System.Windows.MessageBox.Show($"Application error: {e.Exception.Message}", "Estimate Monitor Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps WPF from ending the process, so the tray app
            // keeps running after the message box closes.
            e.Handled = true;
        }

        private void ShowInventorySearch()
        {
            // A window that is still loaded is brought forward and restored from minimized instead
            // of opening a second copy.
            if (_inventorySearchWindow != null && _inventorySearchWindow.IsLoaded)
            {
                _inventorySearchWindow.Activate();
                if (_inventorySearchWindow.WindowState == System.Windows.WindowState.Minimized)
                    _inventorySearchWindow.WindowState = System.Windows.WindowState.Normal;
                return;
            }
            _inventorySearchWindow = new Views.InventorySearchWindow();
            _inventorySearchWindow.Closed += (s, e) => _inventorySearchWindow = null;
            _inventorySearchWindow.Show();
        }

        private void ShowCloudInventoryResults(System.Collections.Generic.IReadOnlyList<Models.InventoryMatchNotification> notifications)
        {
            // If the results window is already open, it is replaced by one with the new
            // notifications, because the caller resets the counters once they are shown.
            if (_inventoryResultsWindow != null && _inventoryResultsWindow.IsLoaded)
            {
                _inventoryResultsWindow.Close();
            }
            // The new window receives the list that is passed in, so it shows exactly the
            // notifications read before the caller resets the counters.
            _inventoryResultsWindow = new Views.InventoryResultsWindow(notifications);
            _inventoryResultsWindow.Closed += (s, e) => _inventoryResultsWindow = null;
            _inventoryResultsWindow.Show();
        }

        private void ShowInvoiceHistory()
        {
            // Same reuse rule as ShowInventorySearch: an open window is activated and restored
            // rather than duplicated.
            if (_invoiceHistoryWindow != null && _invoiceHistoryWindow.IsLoaded)
            {
                _invoiceHistoryWindow.Activate();
                if (_invoiceHistoryWindow.WindowState == System.Windows.WindowState.Minimized)
                    _invoiceHistoryWindow.WindowState = System.Windows.WindowState.Normal;
                return;
            }

            _invoiceHistoryWindow = new Views.InvoiceHistoryWindow();
            _invoiceHistoryWindow.Closed += (s, e) => _invoiceHistoryWindow = null;
            _invoiceHistoryWindow.Show();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The steps below run in a required order: logging before anything that can fail, the
            // engine before database work, configuration before PortalService and the database
            // path, and the database context before the background service.
            base.OnStartup(e);

            // Bootstrap logging BEFORE config is loaded
            // This ensures any crash during config load or DB init is captured in the log.
            var earlyEnv = System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            // The environment name falls back from DOTNET_ENVIRONMENT to ASPNETCORE_ENVIRONMENT to
            // Production; for example, with only ASPNETCORE_ENVIRONMENT=Staging set,
            // appsettings.Staging.json is layered over appsettings.json.
            if (string.IsNullOrWhiteSpace(earlyEnv))
                earlyEnv = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (string.IsNullOrWhiteSpace(earlyEnv))
                earlyEnv = "Production";

            InventoryService.Services.AppLogger.Initialize();
            InventoryService.Services.AppLogger.Info($"Application starting. Environment={earlyEnv}");

            // Start EstimateEngine BEFORE any DB operations
            EnsureEngineRunning();

            // Load configuration
            var configBuilder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile("appsettings." + earlyEnv + ".json", optional: true, reloadOnChange: true)
                .AddEnvironmentVariables();

            // Sources apply in the order they were added, so the environment file overrides the
            // base file and environment variables override both; both files are optional, so a
            // missing file adds nothing instead of throwing.
            _configuration = configBuilder.Build();

            // The configuration indexer returns null for a missing key, which is logged as an
            // empty value.
            InventoryService.Services.AppLogger.Info($"Configuration loaded. PkPortalBaseUrl={_configuration["Api:PkPortalBaseUrl"]}, PkApiBaseUrl={_configuration["Api:PkApiBaseUrl"]}");

            // Initialize PortalService with loaded configuration URLs
            _portalService = new PortalService(_configuration);

            // Determine the database path
            string? configDbPath = _configuration?["Database:Path"];
            // A blank Database:Path falls back to estimate.db in a folder under the common
            // application data directory, and that folder is created first so the context can
            // create the file there.
            if (string.IsNullOrWhiteSpace(configDbPath))
            {
                // Fallback: use Common AppData
                var commonPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ZenbeVo", "EstimateService");
                if (!Directory.Exists(commonPath))
                    Directory.CreateDirectory(commonPath);

                configDbPath = Path.Combine(commonPath, "estimate.db");
            }

            // Initialize InventoryContext ONCE with the definitive path
            InventoryService.Data.InventoryContext.Initialize(configDbPath);

            // Built in code rather than XAML; matchesItem and serviceStatusItem are later passed
            // to the background service, which updates them.
            var contextMenu = new ContextMenuStrip();
            
            var matchesItem = new ToolStripMenuItem("Matching Parts");
            
            // Font(Font, FontStyle) copies the item's own font with bold applied, marking this
            // entry as the main action.
            matchesItem.Font = new System.Drawing.Font(matchesItem.Font, System.Drawing.FontStyle.Bold);
            
            matchesItem.Click += (s, args) => ShowInventorySearch();
            contextMenu.Items.Add(matchesItem);

            // Each preset sets SnoozeUntil to now plus the given minutes through SnoozeService.
            var snoozeMenu = new ToolStripMenuItem("Snooze  ᴢzZ");
            var snooze30 = new ToolStripMenuItem("30 mins");
            snooze30.Click += (s, args) => SnoozeService(30);
            var snooze60 = new ToolStripMenuItem("1 hr");
            snooze60.Click += (s, args) => SnoozeService(60);
            var snooze120 = new ToolStripMenuItem("2 hrs");
            snooze120.Click += (s, args) => SnoozeService(120);
            var snoozeCustom = new ToolStripMenuItem("Custom...");
            snoozeCustom.Click += (s, args) => SnoozeCustom();
            
            var menuSnoozeCancel = new ToolStripMenuItem("Cancel Snooze");
            // Starts disabled; the DropDownOpening handler below sets its state each time the
            // submenu opens.
            menuSnoozeCancel.Enabled = false;
            menuSnoozeCancel.Click += (s, args) => CancelSnooze();

            snoozeMenu.DropDownItems.Add(snooze30);
            snoozeMenu.DropDownItems.Add(snooze60);
            snoozeMenu.DropDownItems.Add(snooze120);
            snoozeMenu.DropDownItems.Add(new ToolStripSeparator());
            snoozeMenu.DropDownItems.Add(snoozeCustom);
            snoozeMenu.DropDownItems.Add(menuSnoozeCancel);

            snoozeMenu.DropDownOpening += (s, args) =>
            {
                // Evaluated on every opening, so a snooze that has already expired leaves the item
                // disabled; the :t format shows the end as a short time.
                bool isSnoozed = _backgroundService != null && _backgroundService.SnoozeUntil > System.DateTime.Now;
                menuSnoozeCancel.Enabled = isSnoozed;
                if (isSnoozed)
                {
                    menuSnoozeCancel.Text = $"Cancel Snooze (Until {_backgroundService!.SnoozeUntil:t})";
                }
                else
                {
                    menuSnoozeCancel.Text = "Cancel Snooze";
                }
            };

            contextMenu.Items.Add(snoozeMenu);
            contextMenu.Items.Add(new ToolStripSeparator());

            var settingsMenu = new ToolStripMenuItem("Settings");

            var configItem = new ToolStripMenuItem("Configuration");
            configItem.Click += (s, args) => 
            {
                // The background service is restarted only when the dialog returns true, so a
                // cancelled dialog leaves the running service untouched.
                var window = new Views.ConfigurationWindow(_configuration!);
                if (window.ShowDialog() == true)
                {
                    _backgroundService?.Restart();
                }
            };
            settingsMenu.DropDownItems.Add(configItem);



            var emailItem = new ToolStripMenuItem("Email Notification");
            emailItem.Click += (s, args) => 
            {
                var window = new Views.EmailNotificationWindow();
                window.ShowDialog();
            };
            settingsMenu.DropDownItems.Add(emailItem);

            var suppliersItem = new ToolStripMenuItem("Supplier Settings");
            suppliersItem.Click += (s, args) => {
                var window = new Views.SupplierSettingsWindow(_configuration!);
                window.ShowDialog();
            };
            settingsMenu.DropDownItems.Add(suppliersItem);
            contextMenu.Items.Add(settingsMenu);

            // Support Menu
            var supportMenu = new ToolStripMenuItem("Support");
            var createCaseItem = new ToolStripMenuItem("Raise a Support Request");
            createCaseItem.Click += (s, args) =>
            {
                var window = new Views.SupportCaseWindow(_configuration!);
                window.ShowDialog();
            };
            var viewCasesItem = new ToolStripMenuItem("My Support Requests");
            viewCasesItem.Click += (s, args) =>
            {
                var window = new Views.SupportCaseListWindow(_configuration!);
                window.ShowDialog();
            };
            supportMenu.DropDownItems.Add(createCaseItem);
            supportMenu.DropDownItems.Add(viewCasesItem);
            contextMenu.Items.Add(supportMenu);

            var serviceMenu = new ToolStripMenuItem("Service");
            
            // Disabled, so it serves only as a status label; its text starts as Starting and the
            // background service receives it in the constructor call below.
            var serviceStatusItem = new ToolStripMenuItem("Status: Starting") { Enabled = false };
            
            var restartItem = new ToolStripMenuItem("Restart Service");
            restartItem.Click += (s, args) => _backgroundService?.Restart();

            var portalItem = new ToolStripMenuItem("Inventory");
            // An empty page path opens the portal login with no redirect parameter.
            portalItem.Click += async (s, args) => await OpenPortalPageAsync("");

            var invoicesItem = new ToolStripMenuItem("Invoice History");
            invoicesItem.Click += async (s, args) =>
            {
                // Credentials come from the registry; when _portalService is null, verification is
                // skipped and the window opens without a server check.
                var clientId = RegistryService.ReadValue("ClientId");
                var clientKey = RegistryService.ReadValue("ClientKey");
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientKey))
                {
                    MessageBox.Show("Please configure Client ID and Key first.", "Authentication Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_portalService != null)
                {
                    bool ok = await _portalService.VerifyCredentialsAsync(clientId, clientKey);
                    if (!ok)
                    {
                        MessageBox.Show("Authentication failed. Please check your credentials in Settings.", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                ShowInvoiceHistory();
            };

            serviceMenu.DropDownItems.Add(serviceStatusItem);
            serviceMenu.DropDownItems.Add(restartItem);
            serviceMenu.DropDownItems.Add(portalItem);
            serviceMenu.DropDownItems.Add(invoicesItem);

            contextMenu.Items.Add(serviceMenu);

            // About Menu
            var aboutItem = new ToolStripMenuItem("About");
            aboutItem.Click += (s, args) => 
            {
                var window = new Views.AboutWindow();
                window.ShowDialog();
            };
            contextMenu.Items.Add(aboutItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            var exitItem = new ToolStripMenuItem("Exit");
            // Shutdown raises the Exit event, so OnExit runs the cleanup.
            exitItem.Click += (s, args) => Current.Shutdown();
            contextMenu.Items.Add(exitItem);

            // Any failure loading the icon file, or a missing file, falls back to the stock
            // application icon so the tray icon still appears.
            System.Drawing.Icon icon;
            try
            {
                var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico");
                if (File.Exists(iconPath))
                {
                    icon = new System.Drawing.Icon(iconPath);
                }
                else
                {
                    icon = System.Drawing.SystemIcons.Application;
                }
            }
            catch { icon = System.Drawing.SystemIcons.Application; }

            // Visible is set to true here, so the icon appears at once with a starting tooltip
            // before the background service begins.
            _trayIcon = new NotifyIcon
            {
                Text = "Estimate Monitor - Starting",
                ContextMenuStrip = contextMenu,
                Icon = icon,
                Visible = true
            };
            // Starts the registry watcher and checks values already in the registry once.
            StartMandatoryUpdateNoticeWatcher();

            // Only left clicks act here, because right clicks open the context menu; an error
            // takes precedence over cloud matches, and counters reset only when one of them was
            // shown.
            _trayIcon.MouseClick += (s, args) =>
            {
                if (args.Button == MouseButtons.Left)
                {
                    bool countersReset = false;
                    // The null-conditional with ?? false treats a background service that is not
                    // yet created as having no error and no matches.
                    if (_backgroundService?.HasError ?? false)
                    {
                        MessageBox.Show(
                            _backgroundService.LastErrorMessage,
                            "Estimate Monitor Status",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        countersReset = true;
                    }
                    else if (_backgroundService?.HasCloudMatches ?? false)
                    {
                        ShowCloudInventoryResults(_backgroundService.GetCloudNotifications());
                        countersReset = true;
                    }
                    if (countersReset)
                        _backgroundService?.ResetCounters();
                }
            };

            // Clicking a balloon follows the same rule as a left click: an error is shown before
            // cloud matches, and counters reset only when one of them was shown.
            _trayIcon.BalloonTipClicked += (s, args) =>
            {
                if (_backgroundService != null)
                {
                    bool countersReset = false;
                    if (_backgroundService.HasError)
                    {
                        MessageBox.Show(
                            _backgroundService.LastErrorMessage,
                            "Estimate Monitor Status",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        countersReset = true;
                    }
                    else if (_backgroundService.HasCloudMatches)
                    {
                        ShowCloudInventoryResults(_backgroundService.GetCloudNotifications());
                        countersReset = true;
                    }
                    if (countersReset)
                        _backgroundService.ResetCounters();
                }
            };

            // Double-click follows the same path as Settings > Configuration, including the
            // restart when the dialog returns true.
            _trayIcon.DoubleClick += (s, args) =>
            {
                // Open Configuration window on double click
                var window = new Views.ConfigurationWindow(_configuration!);
                if (window.ShowDialog() == true)
                {
                    _backgroundService?.Restart();
                }
            };

            // Initialize background service.
            // NOTE: InventoryContext is already initialized above — do NOT call it again here.
            _backgroundService = new InventoryBackgroundService(_configuration, _trayIcon, serviceStatusItem, matchesItem);
            _backgroundService.Start();

            // Start SQS cloud notification listener
            _sqsListenerCancellation = new CancellationTokenSource();
            var sqsListener = new InventoryService.Services.SqsNotificationListener(_configuration);
            // Task.Run keeps any synchronous start of RunAsync off the UI thread; the stored task
            // is not awaited anywhere here.
            _sqsListenerTask = Task.Run(() => sqsListener.RunAsync(_sqsListenerCancellation.Token));
            
            InventoryService.Services.AppLogger.Info("Tray icon created and background service started.");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Cancels the registry watcher and listener, stops the background service and removes
            // the icon; the logger is flushed last so the exit message below is written.
            _mandatoryUpdateNoticeCancellation?.Cancel();
            _mandatoryUpdateNoticeCancellation?.Dispose();
            _sqsListenerCancellation?.Cancel();
            _backgroundService?.Stop();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            InventoryService.Services.AppLogger.Info("Application exiting...");
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        private void StartMandatoryUpdateNoticeWatcher()
        {
            _mandatoryUpdateNoticeCancellation = new CancellationTokenSource();
            // An install scope of user, compared case-insensitively, watches the current-user
            // hive; any other value watches the local-machine hive.
            var registryRoot = string.Equals(RegistryService.GetInstallScopeName(), "user", StringComparison.OrdinalIgnoreCase)
                ? Microsoft.Win32.Registry.CurrentUser
                : Microsoft.Win32.Registry.LocalMachine;

            // The watcher blocks in WaitAny, so it runs on a pool thread; the direct call
            // afterwards covers values already written before watching began.
            _ = Task.Run(() => WatchMandatoryUpdateRegistry(registryRoot, _mandatoryUpdateNoticeCancellation.Token));
            ShowMandatoryUpdateNoticeIfNeeded();
        }

        private void WatchMandatoryUpdateRegistry(Microsoft.Win32.RegistryKey registryRoot, CancellationToken cancellationToken)
        {
            const string registryPath = "SOFTWARE\\ZenbeVo\\EstimateService";
            try
            {
                // Opened read-only; if the key is missing the watcher logs a warning and ends with
                // no retry, so notices then only come from the startup check.
                using var key = registryRoot.OpenSubKey(registryPath, writable: false);
                if (key == null)
                {
                    AppLogger.Warning($"Cannot watch mandatory-update notifications because {registryRoot.Name}\\{registryPath} does not exist.");
                    return;
                }

                // An AutoResetEvent clears itself after each wait, so every loop pass waits for a
                // fresh change.
                using var changeEvent = new AutoResetEvent(false);

                while (!cancellationToken.IsCancellationRequested)
                {
                    const uint RegNotifyChangeLastSet = 0x00000004;
                    // Each registration reports one change only, so it is renewed on every pass;
                    // watchSubtree is false, and the last-set filter reports writes to values on
                    // this key only.
                    var result = RegNotifyChangeKeyValue(key.Handle, false, RegNotifyChangeLastSet, changeEvent.SafeWaitHandle, true);
                    if (result != 0)
                    {
                        AppLogger.Warning($"Failed to watch mandatory-update notifications. Win32 error={result}.");
                        return;
                    }

                    // Index 0 is a registry change; index 1 is cancellation, after which the while
                    // condition ends the loop.
                    var signaled = WaitHandle.WaitAny(new WaitHandle[] { changeEvent, cancellationToken.WaitHandle });
                    // BeginInvoke moves the check onto the UI thread, because it reads Windows,
                    // shows a dialog and writes _announcedMandatoryUpdateVersion.
                    if (signaled == 0)
                        Dispatcher.BeginInvoke(new Action(ShowMandatoryUpdateNoticeIfNeeded));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to watch mandatory-update notifications.", ex);
            }
        }

        private void ShowMandatoryUpdateNoticeIfNeeded()
        {
            var version = RegistryService.ReadValue("MandatoryUpdateVersion");
            var deadlineText = RegistryService.ReadValue("MandatoryUpdateDeadlineUtc");
            // Returns early when the version is blank, already announced, the deadline cannot be
            // parsed, or the deadline has passed; RoundtripKind keeps a trailing Z or offset, and
            // a time without a zone is treated as local by ToUniversalTime.
            if (string.IsNullOrWhiteSpace(version)
                || string.Equals(version, _announcedMandatoryUpdateVersion, StringComparison.Ordinal)
                || !DateTime.TryParse(
                    deadlineText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var deadlineUtc)
                || deadlineUtc.ToUniversalTime() <= DateTime.UtcNow)
            {
                return;
            }

            // Recorded before the dialog opens, so a notice queued while the modal dialog is up
            // finds the same version and returns at once.
            _announcedMandatoryUpdateVersion = version;
            // Minutes are rounded up, so a deadline 90.2 minutes away shows 91 and one 20 seconds
            // away shows 1; Max keeps at least 1 if the clock passes the deadline between the
            // check above and this line.
            var minutesRemaining = Math.Max(1, (int)Math.Ceiling((deadlineUtc.ToUniversalTime() - DateTime.UtcNow).TotalMinutes));

            // The active window becomes the dialog owner, else the first visible one; with only
            // the tray icon present it is null and the box is shown unowned.
            var owner = Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
                ?? Windows.OfType<Window>().FirstOrDefault(window => window.IsVisible);
            // Every other enabled window is disabled while the notice is open; only windows that
            // were enabled are recorded, so windows disabled beforehand stay disabled afterwards.
            var windowsToDisable = Windows.OfType<Window>()
                .Where(window => window != owner && window.IsEnabled)
                .ToList();

            foreach (var window in windowsToDisable)
                window.IsEnabled = false;

            try
            {
                // Formatted with the invariant culture so the minute count does not depend on the
                // user's locale.
                const string message = "A required update (version {0}) will install in about {1} minute(s). Please save your work.";
                var formattedMessage = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    message,
                    version,
                    minutesRemaining);
                if (owner != null)
                    MessageBox.Show(owner, formattedMessage, "Required Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show(formattedMessage, "Required Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Windows closed while the dialog was open are skipped when re-enabling.
                foreach (var window in windowsToDisable.Where(window => window.IsLoaded))
                    window.IsEnabled = true;
            }
        }

        /// <summary>
        /// Exchanges the registry credentials for a web token, then opens the portal login page
        /// with that token in the default browser.
        /// </summary>
        private async Task OpenPortalPageAsync(string pagePath = "")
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

                // Each key falls back to a built-in default when the configuration lacks it.
                string apiBaseUrl = _configuration?["Api:PkPortalBaseUrl"] ?? "https://portalapi.example";
                string authPath = _configuration?["Api:PkPortalAuthPath"] ?? "/api/service/inventory-service/auth";
                // The token endpoint is derived from the auth URL; with the default path,
                // /api/service/inventory-service/auth becomes
                // /api/service/inventory-service/web-token.
                string webTokenEndpoint = (apiBaseUrl + authPath).Replace("/auth", "/web-token");

                // A new HttpClient is created for each call and disposed when the method returns.
                using var client = new HttpClient();
                var payload = new { clientId, accessKey = clientKey };
                var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync(webTokenEndpoint, content);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
                    // A success response without a token property ends the method without opening
                    // anything or showing a message.
                    if (result.TryGetProperty("token", out var tokenElement))
                    {
                        var token = tokenElement.GetString() ?? "";
                        // The browser URL uses the UI base resolved from configuration and the API
                        // base, not the API base itself.
                        var uiBase = PortalUrlResolver.GetUiBaseUrl(_configuration, apiBaseUrl);
                        var url = $"{uiBase}/inventory-service/login?token={token}";
                        if (!string.IsNullOrEmpty(pagePath))
                        {
                            // The page path is URL-encoded so slashes and query characters arrive
                            // as a single redirect value.
                            url += $"&redirect={System.Net.WebUtility.UrlEncode(pagePath)}";
                        }

                        // UseShellExecute must be true for a URL to open in the default browser,
                        // because Process.Start does not use the shell by default on .NET Core and
                        // later.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                    }
                }
                else
                {
                    MessageBox.Show("Failed to get authorization token from server.", "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Network, JSON and process-launch failures all end here: they are logged with the
                // page path and shown to the user.
                InventoryService.Services.AppLogger.Error($"Error opening portal page: {pagePath}", ex);
                MessageBox.Show($"Error launching portal: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Snooze ends at local time now plus the minutes given, for example 30 at 14:10 gives
        /// 14:40; with no background service nothing changes and no balloon shows.
        /// </summary>
        private void SnoozeService(int minutes)
        {
            if (_backgroundService != null)
            {
                _backgroundService.SnoozeUntil = DateTime.Now.AddMinutes(minutes);
                _trayIcon!.ShowBalloonTip(2000, "Snoozed", $"Balloon notifications snoozed until {_backgroundService.SnoozeUntil:t}.", ToolTipIcon.Info);
            }
        }

        private void CancelSnooze()
        {
            if (_backgroundService != null)
            {
                // MinValue is earlier than any current time, so the service counts as not snoozed
                // at once and the Cancel item disables on the next opening.
                _backgroundService.SnoozeUntil = DateTime.MinValue;
                _trayIcon!.ShowBalloonTip(2000, "Snooze Cancelled", "Balloon notifications are now active.", ToolTipIcon.Info);
            }
        }

        private void SnoozeCustom()
        {
            // Without a background service the custom dialog is not opened at all.
            if (_backgroundService == null) return;

            var snoozeWindow = new Views.SnoozeCustomWindow();
            if (snoozeWindow.ShowDialog() == true)
            {
                var customDateTime = snoozeWindow.SelectedDateTime;
                // Only a future time is accepted; a past choice shows a warning and leaves any
                // current snooze unchanged.
                if (customDateTime > System.DateTime.Now)
                {
                    _backgroundService.SnoozeUntil = customDateTime;
                    // The :g format shows the date as well as the time, since a custom snooze can
                    // run past today.
                    _trayIcon!.ShowBalloonTip(2000, "Custom Snooze", $"Balloon notifications snoozed until {_backgroundService.SnoozeUntil:g}.", ToolTipIcon.Info);
                }
                else
                {
                    System.Windows.MessageBox.Show("Please select a future date and time.", "Invalid Selection", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        private static void EnsureEngineRunning()
        {
            try
            {
                // The process is looked up by name without the .exe extension; if any instance
                // exists, nothing is launched.
                var processes = Process.GetProcessesByName("EstimateEngine");
                if (processes.Length == 0)
                {
                    var enginePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EstimateEngine.exe");
                    // The engine is started only from the application's own folder; if the
                    // executable is absent, startup continues without it and without a log entry.
                    if (File.Exists(enginePath))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = enginePath,
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        });
                        InventoryService.Services.AppLogger.Info("Launched background EstimateEngine process.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Launch failures are logged and not rethrown, so startup continues to
                // configuration and database initialization.
                InventoryService.Services.AppLogger.Error("Failed to start background EstimateEngine process", ex);
            }
        }
    }
}
