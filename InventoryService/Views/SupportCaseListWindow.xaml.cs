/*
 * Lists support cases from a SupportCaseService built from configuration, loading them once the
 * window has loaded. Double-clicking a row opens that case in a modal detail window that shares
 * the same service.
 */
using System.Windows;
using System.Windows.Input;
using InventoryService.Models;
using InventoryService.Services;
using Microsoft.Extensions.Configuration;

namespace InventoryService.Views
{
    public partial class SupportCaseListWindow : Window
    {
        private readonly SupportCaseService _service;

        public SupportCaseListWindow(IConfiguration configuration)
        {
            InitializeComponent();
            WindowStateManager.Attach(this);
            _service = new SupportCaseService(configuration);

            Loaded += async (_, _) => await LoadCasesAsync();
        }

        private async Task LoadCasesAsync()
        {
            try
            {
                CasesGrid.ItemsSource = await _service.ListAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Loading support cases failed", ex);
                // On failure the window stays open with the grid unchanged, unlike the detail
                // window, which closes.
                MessageBox.Show(ex.Message, "Support requests", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CasesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens unless the selected item is a case summary.
            if (CasesGrid.SelectedItem is SupportCaseSummary summary)
            {
                var window = new SupportCaseDetailWindow(_service, summary.Id);
                // Blocks until the detail window is closed.
                window.ShowDialog();
            }
        }
    }
}
