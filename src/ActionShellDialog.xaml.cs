using obleTor.Core;
using obleTor.Properties;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace obleTor
{
    /// <summary>
    /// Add / Edit dialog for a "Run Shell" frame action. Captures a display name,
    /// the interpreter (PowerShell / cmd.exe / bash), the command text, an optional
    /// working directory, and the timeout knobs. The caller adds the returned
    /// <see cref="ActionItem"/> to the frame's action store.
    /// </summary>
    /// <remarks>
    /// Layout: <c>ActionShellDialog.xaml</c>; <see cref="InitializeComponent"/>
    /// binds each named element to its matching backing field.
    /// </remarks>
    public partial class ActionShellDialog : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Null for Add mode. In Edit mode the existing item is updated in place
        /// and returned as <see cref="Result"/>.
        /// </summary>
        private readonly ActionItem? _editing;

        public ActionItem? Result { get; private set; }
        /// <summary>User hit "Delete"; caller should remove the row instead of upserting.</summary>
        public bool Deleted { get; private set; }

        public ActionShellDialog()
        {
            InitializeComponent();
            Title = Lang.ActionShell_AddTitle;
            DialogTitleBar.Title = Lang.ActionShell_AddTitle;

            Loaded += (_, _) =>
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    NameTextBox.Focus();
                    Keyboard.Focus(NameTextBox);
                }));
            };
        }

        public ActionShellDialog(ActionItem existing)
        {
            InitializeComponent();
            _editing = existing;
            Title = Lang.ActionShell_EditTitle;
            DialogTitleBar.Title = Lang.ActionShell_EditTitle;
            NameTextBox.Text = existing.DisplayName;
            CommandTextBox.Text = existing.ShellCommand;
            WorkingDirectoryTextBox.Text = existing.ShellWorkingDirectory ?? string.Empty;
            InterpreterComboBox.SelectedIndex = (int)existing.ShellKind;
            WaitForExitCheckBox.IsChecked = existing.ShellWaitForExit;
            TimeoutNumberBox.Value = existing.ShellTimeoutSeconds;
            // Only show the Delete button on edit; Add mode "deleting" would just
            // cancel and the button would be misleading.
            DeleteButton.Visibility = Visibility.Visible;
            UpdateTimeoutPanel();
            UpdateWarning();
        }

        private void InterpreterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWarning();
        }

        private void UpdateWarning()
        {
            if (WarningTextBlock is null) return; // designer init race
            WarningTextBlock.Text = SelectedShellKind switch
            {
                ActionShellKind.Cmd => Lang.ActionShell_Warning_Cmd,
                ActionShellKind.Bash => Lang.ActionShell_Warning_Bash,
                _ => Lang.ActionShell_Warning,
            };
        }

        /// <summary>
        /// Maps the InterpreterComboBox selection index back to the model enum. The
        /// XAML places the items in the same order as <see cref="ActionShellKind"/>;
        /// any unknown index falls back to PowerShell.
        /// </summary>
        private ActionShellKind SelectedShellKind => InterpreterComboBox.SelectedIndex switch
        {
            1 => ActionShellKind.Cmd,
            2 => ActionShellKind.Bash,
            _ => ActionShellKind.PowerShell,
        };

        private void WaitForExit_Changed(object sender, RoutedEventArgs e)
        {
            UpdateTimeoutPanel();
        }

        private void UpdateTimeoutPanel()
        {
            // Designer init race guard: the panel may not be connected yet.
            if (TimeoutPanel is null) return;
            TimeoutPanel.Visibility = WaitForExitCheckBox.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var name = NameTextBox.Text.Trim();
            var command = CommandTextBox.Text.Trim();
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(command))
            {
                ShowStatus(Lang.ActionShell_MissingFields);
                return;
            }

            // Edit mode updates the existing item; Add mode creates a new one.
            var action = _editing ?? new ActionItem
            {
                Kind = ActionTriggerKind.Shell,
            };
            action.DisplayName = name;
            action.ShellCommand = command;
            // Empty / whitespace working directory is treated as "leave unset".
            var raw = WorkingDirectoryTextBox.Text.Trim();
            action.ShellWorkingDirectory = string.IsNullOrEmpty(raw) ? null : raw;
            action.ShellKind = SelectedShellKind;
            action.ShellWaitForExit = WaitForExitCheckBox.IsChecked ?? false;
            // NumberBox.Value is nullable when the field is empty; keep the item's
            // current timeout in that case (or when the value is below 1).
            action.ShellTimeoutSeconds = TimeoutNumberBox.Value is { } t and >= 1
                ? (int)Math.Clamp(t, 1, 3600)
                : action.ShellTimeoutSeconds;
            Result = action;
            DialogResult = true;
            Close();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Deleted = true;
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
