/*
 * A modal dialog for choosing a future date and time. The constructor fills the hour and minute
 * lists, then preselects the time one hour from now. On snooze, the chosen date, 12-hour time and
 * AM/PM are checked and combined into a 24-hour value in SelectedDateTime, and the dialog closes
 * with DialogResult true. Cancel closes it with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace InventoryService.Views
{
    public partial class SnoozeCustomWindow : Window
    {
        /// <summary>
        /// This is assigned before the future-time check, so it can hold a rejected value; it is
        /// meaningful only when DialogResult is true.
        /// </summary>
        public DateTime SelectedDateTime { get; private set; }

        public SnoozeCustomWindow()
        {
            InitializeComponent();
            PopulateTimeInputs();
            // This must run after PopulateTimeInputs, because selecting "3" or "05" only works
            // once those strings exist as items.
            SetDefaultTime();
        }

        private void PopulateTimeInputs()
        {
            // Populate Hours
            for (int i = 1; i <= 12; i++)
            {
                cmbHour.Items.Add(i.ToString());
            }

            // Populate Minutes (every 5 minutes)
            for (int i = 0; i < 60; i += 5)
            {
                // The "D2" format pads to two digits, so 0 becomes "00" and 5 becomes "05", giving
                // 12 items; SetDefaultTime and the snooze handler depend on this exact text.
                cmbMinute.Items.Add(i.ToString("D2"));
            }
        }

        private void SetDefaultTime()
        {
            // Default to 1 hour from now
            var now = DateTime.Now.AddHours(1);
            
            calDate.SelectedDate = now.Date;
            calDate.DisplayDateStart = DateTime.Today; // Can't schedule in the past

            // Set Hour
            int hour12 = now.Hour % 12;
            // Hour 0 (midnight) and hour 12 (noon) both give 0 here, which a 12-hour clock shows
            // as 12.
            if (hour12 == 0) hour12 = 12;
            cmbHour.SelectedItem = hour12.ToString();

            // Set Minute (Round to nearest 5)
            int minute = (int)(Math.Round(now.Minute / 5.0) * 5);
            // Minutes 58 and 59 round to 60, which has no item, so they drop to 55 rather than
            // advancing the hour.
            if (minute >= 60) minute = 55; // Handle rounding up to 60
            cmbMinute.SelectedItem = minute.ToString("D2");

            // Set AM/PM
            string amPm = now.Hour >= 12 ? "PM" : "AM";
            // The AM/PM entries are ComboBoxItem objects, not strings, so the match compares their
            // Content text.
            foreach (ComboBoxItem item in cmbAmPm.Items)
            {
                if (item.Content.ToString() == amPm)
                {
                    cmbAmPm.SelectedItem = item;
                    break;
                }
            }
        }

        private void btnSnooze_Click(object sender, RoutedEventArgs e)
        {
            if (calDate.SelectedDate == null)
            {
                MessageBox.Show("Please select a date from the calendar.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (cmbHour.SelectedItem == null || cmbMinute.SelectedItem == null || cmbAmPm.SelectedItem == null)
            {
                MessageBox.Show("Please select a valid time.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime selectedDate = calDate.SelectedDate.Value;
            int hour = int.Parse(cmbHour.SelectedItem.ToString() ?? "0");
            int minute = int.Parse(cmbMinute.SelectedItem.ToString() ?? "0");
            string amPm = ((ComboBoxItem)cmbAmPm.SelectedItem).Content.ToString() ?? "AM";

            // Convert to 24-hour format
            if (amPm == "PM" && hour < 12) hour += 12;
            if (amPm == "AM" && hour == 12) hour = 0;

            // The DateTime constructor throws on out-of-range parts, and the catch shows the error
            // instead of closing the dialog.
            try
            {
                SelectedDateTime = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, hour, minute, 0);
                
                // A user can pick today with an earlier time; this rejects it and keeps the dialog
                // open.
                if (SelectedDateTime <= DateTime.Now)
                {
                    MessageBox.Show("The selected time must be in the future.", "Invalid Time Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Close the dialog with success
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error constructing date/time: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void calDate_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Release the calendar's mouse capture so the next click reaches other controls
            Mouse.Capture(null);
        }
    }
}
