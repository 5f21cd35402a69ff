/*
 * Edits the database path, service interval and low-stock threshold stored in appsettings.json
 * next to the executable. LoadSettings fills the text boxes when the window is built. Saving reads
 * the file again and changes only these three keys, keeping every other setting, then writes it
 * back indented. The running service uses the new values only after a restart.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Win32;

namespace InventoryService.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Resolved against the executable's folder, where App reads the settings from, so it does not
    /// depend on where the process was started.
    /// </summary>
    private readonly string _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

    public SettingsWindow()
    {
        InitializeComponent();
        Services.WindowStateManager.Attach(this);
        LoadSettings();
    }

    private void LoadSettings()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var json = File.ReadAllText(_configPath);
                var node = JsonNode.Parse(json);
                // Missing keys show an empty path, an interval of 60 and a threshold of 10; if the
                // file does not exist, the boxes keep their XAML values.
                txtDbPath.Text = node?["Database"]?["Path"]?.ToString();
                txtInterval.Text = node?["Service"]?["IntervalSeconds"]?.ToString() ?? "60";
                txtThreshold.Text = node?["Service"]?["LowStockThreshold"]?.ToString() ?? "10";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A save dialog lets the user name a database file that does not exist yet, and choosing one
    /// only fills the text box.
    /// </summary>
    private void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Select Database Location",
            Filter = "SQLite Database (*.db)|*.db|All Files (*.*)|*.*",
            DefaultExt = ".db",
            FileName = "inventory.db"
        };

        if (dialog.ShowDialog() == true)
        {
            txtDbPath.Text = dialog.FileName;
        }
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var json = File.ReadAllText(_configPath);
                var node = JsonNode.Parse(json);
                if (node != null)
                {
                    // Absent sections are created first so the indexer assignments below have a
                    // parent object to write into.
                    if (node["Database"] == null) node["Database"] = new JsonObject();
                    if (node["Service"] == null) node["Service"] = new JsonObject();

                    node["Database"]!["Path"] = txtDbPath.Text;
                    // Text that does not parse, such as "abc", leaves the stored number as it was.
                    if (int.TryParse(txtInterval.Text, out int interval)) node["Service"]!["IntervalSeconds"] = interval;
                    if (int.TryParse(txtThreshold.Text, out int threshold)) node["Service"]!["LowStockThreshold"] = threshold;

                    File.WriteAllText(_configPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
            }

            // The message and Close run only after the write, so a failure shows the error and
            // keeps the window open.
            MessageBox.Show("Settings saved. Use 'Restart Service' in the tray menu to apply changes.", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error saving settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
