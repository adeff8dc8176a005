/*
 * Lets the user pick a reminder date and time, prefilled from the existing value or one hour
 * ahead, and reports back through DialogResult and two properties: Save sets SelectedDate, Clear
 * sets Cleared, both return true, and Cancel returns false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace obleTor
{
    public partial class PinboardReminderDialog : Wpf.Ui.Controls.FluentWindow
    {
        public DateTime? SelectedDate { get; private set; }
        /// <summary>
        /// Set only by Clear, which leaves SelectedDate null, so callers should check this first.
        /// </summary>
        public bool Cleared { get; private set; }

        public PinboardReminderDialog(DateTime? existingDate)
        {
            InitializeComponent();
            string title = existingDate.HasValue ? obleTor.Properties.Lang.PinboardReminder_ChangeTitle : obleTor.Properties.Lang.PinboardReminder_Title;
            Title = title;
            DialogTitleBar.Title = title;
            DateTime baseTime = existingDate ?? DateTime.Now.AddHours(1);
            ReminderDatePicker.SelectedDate = baseTime.Date;
            HourNumberBox.Value = baseTime.Hour;
            MinuteNumberBox.Value = baseTime.Minute;
            ClearButton.Visibility = existingDate.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Any time of day is dropped and rebuilt from the boxes; with no date picked, today is
            // used.
            DateTime date = (ReminderDatePicker.SelectedDate ?? DateTime.Now).Date;
            // Clamping keeps the hour within 0–23 whatever the box holds; an empty box counts as
            // 0, so hour 14 with a blank minute saves 14:00.
            int h = Math.Clamp((int)(HourNumberBox.Value ?? 0), 0, 23);
            int m = Math.Clamp((int)(MinuteNumberBox.Value ?? 0), 0, 59);
            SelectedDate = date.AddHours(h).AddMinutes(m);
            DialogResult = true;
            Close();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            Cleared = true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
