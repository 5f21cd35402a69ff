/*
 * Main window that loads its XAML content and then passes itself to WindowStateManager.Attach.
 */
using System.Windows;
using System.Windows.Automation.Provider;

namespace InventoryService
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Services.WindowStateManager.Attach(this);
        }
    }
}
