/*
 * Edits the list of notification email addresses, stored as one semicolon-separated registry
 * value. The list is loaded when the window opens and edited in memory by the add and remove
 * handlers. Only Save writes it back, replacing the stored value and closing the window. Cancel
 * closes without writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Security.Principal;

namespace InventoryService.Views
{
    public partial class EmailNotificationWindow : Window
    {
        private const string RegistryKeyPath = @"SOFTWARE\ZenbeVo\InventoryService";

        public EmailNotificationWindow()
        {
            InitializeComponent();
            
            // Attach state manager
            Services.WindowStateManager.Attach(this);
            
            LoadEmailsFromRegistry();
        }

        /// <summary>
        /// Splits on ';' and drops empty entries, matching the join in btnSave_Click. Read errors
        /// are shown in a message box rather than thrown.
        /// </summary>
        private void LoadEmailsFromRegistry()
        {
            try
            {
                string savedEmails = Services.RegistryService.ReadValue("NotificationEmails");
                if (!string.IsNullOrEmpty(savedEmails))
                {
                    var emails = savedEmails.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var email in emails)
                    {
                        lstEmails.Items.Add(email);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading emails: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnAddEmail_Click(object sender, RoutedEventArgs e)
        {
            AddEmail();
        }

        private void txtEmail_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter adds the typed address, and marking the event handled stops the key from being
            // processed further.
            if (e.Key == Key.Enter)
            {
                AddEmail();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Blank input is ignored silently, and an invalid or duplicate address gets a warning.
        /// Only an accepted address clears the text box, so rejected input stays there to be
        /// corrected.
        /// </summary>
        private void AddEmail()
        {
            string email = txtEmail.Text.Trim();

            if (string.IsNullOrEmpty(email))
                return;

            if (!IsValidEmail(email))
            {
                MessageBox.Show("Please enter a valid email address.", "Invalid Email", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (lstEmails.Items.Contains(email))
            {
                MessageBox.Show("This email is already in the list.", "Duplicate Email", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            lstEmails.Items.Add(email);
            txtEmail.Clear();
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private void btnRemoveEmail_Click(object sender, RoutedEventArgs e)
        {
            if (lstEmails.SelectedIndex != -1)
            {
                lstEmails.Items.RemoveAt(lstEmails.SelectedIndex);
            }
        }

        /// <summary>
        /// An empty list saves an empty string, which LoadEmailsFromRegistry treats as no
        /// addresses.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var emails = new List<string>();
                foreach (var item in lstEmails.Items)
                {
                    emails.Add(item.ToString());
                }

                string emailsString = string.Join(";", emails);
                Services.RegistryService.SaveValue("NotificationEmails", emailsString);

                MessageBox.Show("Email notifications saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving emails: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private bool IsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
