/*
 * Modal dialog that collects an optional volume label and an optional free drive letter. On Create
 * it trims the label, storing null for blank input. When a letter is requested, it checks again
 * that the letter is still free before closing with DialogResult true, and the caller then reads
 * Label and Letter. Cancel closes with false and leaves both null.
 */
using System;
using System.Windows;
using obleTor.Properties;
using obleTor.Util;

namespace obleTor
{
    public partial class VolumeDialog : Wpf.Ui.Controls.FluentWindow
    {
        public string? Label { get; private set; }
        public char? Letter { get; private set; }

        public VolumeDialog()
        {
            InitializeComponent();

            // Populate the combo with whatever letters are free right now.
            var letters = VirtualVolumeService.GetAvailableLetters();
            // Items are strings such as "E:", and CreateButton_Click recovers the letter from the
            // first character.
            foreach (char letter in letters)
            {
                LetterComboBox.Items.Add($"{letter}:");
            }

            if (LetterComboBox.Items.Count > 0)
            {
                LetterComboBox.SelectedIndex = 0;
            }
            else
            {
                // With no free letter, the checkbox is disabled and the user can only create a
                // volume without one.
                AssignLetterCheckBox.IsEnabled = false;
                ShowStatus(Lang.VolumeDialog_NoLettersFree);
            }

            // Focus is queued at Input priority after Loaded, so the text box takes it once the
            // window has finished loading.
            Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => LabelTextBox.Focus());
        }

        private void AssignLetterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state counts as unchecked.
            LetterComboBox.IsEnabled = AssignLetterCheckBox.IsChecked == true;
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            string typed = LabelTextBox.Text.Trim();
            Label = typed.Length == 0 ? null : typed;

            if (AssignLetterCheckBox.IsChecked != true)
            {
                Letter = null;
                DialogResult = true;
                Close();
                return;
            }

            if (LetterComboBox.SelectedItem is not string selected || selected.Length == 0)
            {
                ShowStatus(Lang.VolumeDialog_PickALetter);
                return;
            }

            char chosen = selected[0];
            // Checked again because a letter that was free when the dialog opened may have been
            // taken since.
            if (!VirtualVolumeService.IsLetterAvailable(chosen))
            {
                // The dialog stays open so the user can choose another letter.
                ShowStatus(string.Format(Lang.VolumeDialog_LetterTaken, chosen));
                return;
            }

            Letter = chosen;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowStatus(string message)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Visibility = Visibility.Visible;
        }
    }
}
