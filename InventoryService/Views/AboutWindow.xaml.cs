/*
 * Shows the running assembly's version. It prefers the informational version attribute and falls
 * back to the numeric assembly version, and the window closes when OK is clicked.
 */
using System;
using System.Reflection;
using System.Windows;

namespace InventoryService.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            
            // Attach state manager
            Services.WindowStateManager.Attach(this);
            
            // Load version from assembly
            var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(version))
            {
                txtVersion.Text = $"Version {version}";
            }
            else
            {
                var versionInfo = Assembly.GetExecutingAssembly().GetName().Version;
                // If neither source yields a version, txtVersion keeps whatever text the XAML gave
                // it.
                if (versionInfo != null)
                {
                    txtVersion.Text = $"Version {versionInfo.Major}.{versionInfo.Minor}.{versionInfo.Build}";
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
