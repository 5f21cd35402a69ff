/*
 * Shows one support case read-only. On load it fetches the case by id through the given
 * SupportCaseService and fills the header, dates, details and attachment list. A failure is
 * logged, shown in a message box, and closes the window.
 */
using System.Windows;
using InventoryService.Models;
using InventoryService.Services;

namespace InventoryService.Views
{
    public partial class SupportCaseDetailWindow : Window
    {
        private readonly SupportCaseService _service;

        private readonly long _caseId;

        public SupportCaseDetailWindow(SupportCaseService service, long caseId)
        {
            InitializeComponent();
            WindowStateManager.Attach(this);
            _service = service;
            _caseId = caseId;

            // The fetch starts only after the window has loaded, so the window appears before the
            // data arrives.
            Loaded += async (_, _) => await LoadCaseAsync();
        }

        private async Task LoadCaseAsync()
        {
            try
            {
                SupportCaseDetail? details = await _service.GetAsync(_caseId);
                HeaderText.Text = $"Case #{details.Id} — {details.Status}";
                // "g" is the short date and time pattern of the current culture.
                PeriodText.Text = $"Submitted: {details.CreatedAt:g}\n" +
                                  $"Incident: {details.IncidentStart:g} to {details.IncidentEnd:g}";
                DetailsText.Text = details.Details;
                AttachmentsList.ItemsSource = details.Attachments;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Loading support case detail failed", ex);
                MessageBox.Show(ex.Message, "Support request", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }
    }
}
