/*
 * Collects a support request: an incident date range that defaults to today, free-text details and
 * a list of attachment files. The request is submitted through SupportCaseService. Attachments add
 * up across repeated picks, duplicate paths are skipped regardless of case, and the list shows
 * only the file names. A successful submit closes the window. A failure keeps the entered data so
 * the user can retry.
 */
using System.IO;
using System.Windows;
using InventoryService.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace InventoryService.Views
{
    public partial class SupportCaseWindow : Window
    {
        private readonly SupportCaseService _service;

        /// <summary>
        /// Full paths, passed as they are to SubmitAsync; the list shows only their file names.
        /// </summary>
        private readonly List<string> _attachments = [];
        /// <summary>
        /// Ensures the window is enlarged only the first time the list appears, so later manual
        /// resizing is kept.
        /// </summary>
        private bool _attachmentsListShown;

        public SupportCaseWindow(IConfiguration configuration)
        {
            InitializeComponent();
            WindowStateManager.Attach(this);
            _service = new SupportCaseService(configuration);

            StartDate.SelectedDate = DateTime.Today;
            EndDate.SelectedDate = DateTime.Today;
        }

        private void AddAttachments_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Allowed files|*.zip;*.pdf;*.png;*.jpg;*.jpeg;*.txt;*.log;*.csv"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Example: after "C:\Logs\A.log" is added, a later pick of "c:\logs\a.log" is skipped.
            foreach (string file in dialog.FileNames.Where(
                         file => !_attachments.Contains(file, StringComparer.OrdinalIgnoreCase)))
            {
                _attachments.Add(file);
            }

            AttachmentsList.ItemsSource = null;
            AttachmentsList.ItemsSource = _attachments.Select(Path.GetFileName).ToList();
            AttachmentsList.Visibility = Visibility.Visible;
            if (!_attachmentsListShown)
            {
                // Grows the window to at least 480 so the newly visible list fits; a taller window
                // is left as it is.
                Height = Math.Max(Height, 480);
                _attachmentsListShown = true;
            }
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Both dates are required; nothing is sent if either is empty.
            if (StartDate.SelectedDate is not { } start || EndDate.SelectedDate is not { } end)
            {
                MessageBox.Show("Select an incident start and end date.", "Support request",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Disabled during the call to block a second submission; the finally block
                // re-enables it whether the call succeeds or fails.
                SubmitButton.IsEnabled = false;
                // The end is moved to the last tick of its day so the whole day is covered: an end
                // of 5 March becomes 5 March 23:59:59.9999999.
                await _service.SubmitAsync(start, end.Date.AddDays(1).AddTicks(-1), DetailsTextBox.Text, _attachments);
                MessageBox.Show("Your support request was submitted.", "Support request",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Support case submission failed", ex);
                MessageBox.Show(ex.Message, "Support request", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SubmitButton.IsEnabled = true;
            }
        }
    }
}
