/*
 * Edits client credentials, sync folders, repeat-notification and auto-update settings, all read
 * from and written to the registry through RegistryService. The constructor keeps the injected
 * configuration, builds the UI and then fills the controls from the registry. Save validates the
 * input and checks the credentials with the application's PortalService. It writes the settings
 * only after that check passes, then asks a CloudSyncService built from the configuration to
 * register the installation. A failed registration still leaves the saved values in place.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace InventoryService.Views
{
    public partial class ConfigurationWindow : Window
    {
        /// <summary>
        /// Kept only to construct CloudSyncService when settings are saved.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public ConfigurationWindow(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
            InitializeComponent();
            
            // Attach state manager
            Services.WindowStateManager.Attach(this);
            
            // Must run after InitializeComponent, because it writes into the named controls that
            // InitializeComponent creates.
            LoadConfigAndRegistry();
        }

        /// <summary>
        /// Any exception while reading is shown in a message box, so the window still opens with
        /// whatever was filled so far. This method also writes ScanInterval back to the registry
        /// when the stored value is unusable.
        /// </summary>
        private void LoadConfigAndRegistry()
        {
            try
            {
                // Read Client ID and Key from Registry
                string regId = Services.RegistryService.ReadValue("ClientId");
                string regKey = Services.RegistryService.ReadValue("ClientKey");
                // Read Folders from Registry
                string regFolders = Services.RegistryService.ReadValue("SyncFolders");
                // SyncFolders holds the semicolon-separated list. When it is blank, the
                // single-value SyncFolder entry is read instead.
                if (string.IsNullOrWhiteSpace(regFolders))
                {
                    regFolders = Services.RegistryService.ReadValue("SyncFolder");
                }
                string regScanInterval = Services.RegistryService.ReadValue("ScanInterval");

                txtClientId.Text = regId;
                txtClientKey.Text = regKey;

                if (!string.IsNullOrEmpty(regFolders))
                {
                    // Empty segments are dropped, so "C:\a;;C:\b;" yields two folders.
                    var folders = regFolders.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var folder in folders)
                    {
                        lstSyncFolders.Items.Add(folder);
                    }
                }
                // ScanInterval has no control in this window. A missing, non-numeric or
                // out-of-range value such as 5 or 45 is reset to 10 in the registry, while 10 to
                // 30 inclusive is left as is.
                if (string.IsNullOrWhiteSpace(regScanInterval) || !int.TryParse(regScanInterval, out int scanInterval) 
                    || scanInterval < 10 || scanInterval > 30)
                {
                    Services.RegistryService.SaveValue("ScanInterval", "10");
                }

                // Load Repeat Notification settings
                string regRepeatEnabled = Services.RegistryService.ReadValue("EnableRepeatNotification");
                string regRepeatInterval = Services.RegistryService.ReadValue("RepeatNotificationInterval");

                // With no stored value, repeat notifications default to on. Otherwise only "1" or
                // "true" in any case counts as enabled, so "yes" reads as off.
                if (string.IsNullOrWhiteSpace(regRepeatEnabled))
                {
                    chkRepeatNotifications.IsChecked = true;
                }
                else
                {
                    chkRepeatNotifications.IsChecked = (regRepeatEnabled == "1" || regRepeatEnabled.Equals("true", StringComparison.OrdinalIgnoreCase));
                }

                // A missing, non-numeric, zero or negative stored interval is shown as 10.
                if (int.TryParse(regRepeatInterval, out int repeatInt) && repeatInt > 0)
                {
                    txtRepeatInterval.Text = repeatInt.ToString();
                }
                else
                {
                    txtRepeatInterval.Text = "10";
                }

                chkAutoUpdate.IsChecked = Services.RegistryService.GetAutoUpdateEnabledFromRegistry();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading configuration: {ex.Message}", "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The duplicate check is an exact string match, so the same folder with different
                // casing or a trailing backslash can still be added.
                if (!lstSyncFolders.Items.Contains(dialog.SelectedPath))
                {
                    lstSyncFolders.Items.Add(dialog.SelectedPath);
                }
            }
        }

        private void btnRemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and then nothing is removed.
            if (lstSyncFolders.SelectedIndex != -1)
            {
                lstSyncFolders.Items.RemoveAt(lstSyncFolders.SelectedIndex);
            }
        }

        private void NumbersOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Each typed chunk must parse as an int, so a digit passes while a letter or a lone
            // minus sign is blocked.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        /// <summary>
        /// Checks run in order, and the first failure shows a warning and returns before anything
        /// is written. They require credentials, at least one folder, every folder to exist on
        /// disk, and a positive interval when repeat is on.
        /// </summary>
        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string clientId = txtClientId.Text.Trim();
            string clientKey = txtClientKey.Text.Trim();

            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientKey))
            {
                MessageBox.Show("Please enter a valid Client ID and Client Key.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (lstSyncFolders.Items.Count == 0)
            {
                MessageBox.Show("Please add at least one source folder.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var foldersList = new System.Collections.Generic.List<string>();
            foreach (var item in lstSyncFolders.Items)
            {
                string folderPath = item.ToString()!;
                if (!System.IO.Directory.Exists(folderPath))
                {
                    MessageBox.Show($"The folder does not exist: {folderPath}", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                foldersList.Add(folderPath);
            }
            // Joined with ';' to match the split in LoadConfigAndRegistry.
            string syncFolders = string.Join(";", foldersList);

            bool enableRepeat = chkRepeatNotifications.IsChecked == true;
            int repeatInterval = 10;
            if (enableRepeat)
            {
                if (!int.TryParse(txtRepeatInterval.Text, out repeatInterval) || repeatInterval <= 0)
                {
                    MessageBox.Show("Please enter a valid repeat notification interval (greater than 0).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                // With repeat off, a bad interval is not an error. For "abc" the parse fails and
                // leaves 0, which is replaced by 10, so the stored value is always positive.
                int.TryParse(txtRepeatInterval.Text, out repeatInterval);
                if (repeatInterval <= 0) repeatInterval = 10;
            }

            // Disable Save button while verifying/saving
            btnSave.IsEnabled = false;

            bool autoUpdateEnabled = chkAutoUpdate.IsChecked == true;

            try
            {
                var app = (App)System.Windows.Application.Current;
                // A null PortalService counts as failed verification; short-circuit evaluation
                // skips the call.
                var isValid = app.PortalService != null && await app.PortalService.VerifyCredentialsAsync(clientId, clientKey);

                if (!isValid)
                {
                    MessageBox.Show("Verification failed. Please check your Client ID and Client Key.", "Verification Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Re-enabled here and in the catch block so the user can retry. On success the
                    // button stays disabled.
                    btnSave.IsEnabled = true;
                    return;
                }

                // Credentials verified successfully. Save to Registry only (no appsettings.json).
                Services.RegistryService.SaveValue("ClientId", clientId);
                Services.RegistryService.SaveValue("ClientKey", clientKey);
                Services.RegistryService.SaveValue("SyncFolders", syncFolders);
                // RetentionDays is written as the fixed default on every save.
                Services.RegistryService.SaveValue("RetentionDays", Services.RegistryService.DefaultRetentionDays.ToString());
                // Booleans are stored as "true"/"false", which LoadConfigAndRegistry reads back as
                // checked or unchecked.
                Services.RegistryService.SaveValue("EnableRepeatNotification", enableRepeat ? "true" : "false");
                Services.RegistryService.SaveValue("RepeatNotificationInterval", repeatInterval.ToString());
                Services.RegistryService.SaveValue("AutoUpdateEnabled", autoUpdateEnabled ? "true" : "false");

                // Register/update client on cloud server
                var cloudSyncService = new Services.CloudSyncService(_configuration);
                // Runs after the registry writes, so a null result only produces a warning and the
                // saved settings are not rolled back.
                var registration = await cloudSyncService.RegisterInstallationAsync(clientId, clientKey);
                if (registration == null)
                {
                    MessageBox.Show("Configuration saved, but cloud notification registration failed. The background service will retry on startup.", "Cloud Registration Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                MessageBox.Show("Configuration saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult closes a window opened with ShowDialog and reports success
                // to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Exceptions from verification, the registry writes or registration all land here.
                // Values written before the failure stay in the registry.
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnSave.IsEnabled = true;
            }
        }

        private void SaveToRegistry(string keyName, string value)
        {
            Services.RegistryService.SaveValue(keyName, value);
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private bool IsAdministrator()
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Closes without writing anything to the registry.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
