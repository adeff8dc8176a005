/*
 * Builds or edits a program-launch action: a name, a target path, arguments, an optional working
 * directory and a run-as-administrator flag. The edit constructor copies an existing item into the
 * form, while the add constructor only moves focus to the name box once the window has loaded.
 * Browse opens a file picker that starts in the current target's folder and may also fill in the
 * name. Save checks the required fields and returns the item through Result. Delete sets Deleted
 * and still closes with DialogResult true, leaving Result null.
 */
using System.IO;
using Microsoft.Win32;
using obleTor.Core;
using obleTor.Properties;
using System.Windows;
using System.Windows.Input;

namespace obleTor;

public partial class ActionLaunchDialog
{
    private readonly ActionItem? _editing;

    public ActionLaunchDialog()
    {
        InitializeComponent();
        Title = Lang.ActionLaunch_AddTitle;
        DialogTitleBar.Title = Lang.ActionLaunch_AddTitle;

        Loaded += (_, _) =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NameTextBox.Focus();
                Keyboard.Focus(NameTextBox);
            }), System.Windows.Threading.DispatcherPriority.Render);
        };
    }

    public ActionLaunchDialog(ActionItem existing)
    {
        InitializeComponent();
        _editing = existing;
        Title = Lang.ActionLaunch_EditTitle;
        DialogTitleBar.Title = Lang.ActionLaunch_EditTitle;
        NameTextBox.Text = existing.DisplayName;
        TargetTextBox.Text = existing.LaunchPath;
        ArgumentsTextBox.Text = existing.LaunchArguments;
        // A null working directory is shown as an empty box, and Save turns an empty box back into
        // null.
        WorkingDirectoryTextBox.Text = existing.LaunchWorkingDirectory ?? string.Empty;
        RunAsAdminCheckBox.IsChecked = existing.LaunchAsAdministrator;
        DeleteButton.Visibility = Visibility.Visible;
    }

    public ActionItem? Result { get; private set; }
    public bool Deleted { get; private set; }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Lang.ActionLaunch_Browse,
            CheckFileExists = true,
            Filter = Lang.ActionLaunch_BrowseFilter,
        };

        // Environment variables are expanded here only to find a starting folder, so a path under
        // %SystemRoot% opens the picker in that folder. If the folder does not exist or the path
        // cannot be parsed, the picker opens at its default location.
        var currentPath = TargetTextBox.Text.Trim();
        if (!string.IsNullOrEmpty(currentPath))
        {
            try
            {
                var expanded = Environment.ExpandEnvironmentVariables(currentPath);
                var dir = Path.GetDirectoryName(expanded);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    dialog.InitialDirectory = dir;
            }
            catch
            {
                // ignore — falls back to default directory
            }
        }

        if (dialog.ShowDialog(this) != true)
            return;

        TargetTextBox.Text = dialog.FileName;

        // Only an empty name is replaced, so picking C:\Tools\app.exe names the action "app" and
        // never overwrites a name that has already been typed.
        if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            NameTextBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        var target = TargetTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(target))
        {
            ShowStatus(Lang.ActionLaunch_MissingFields);
            return;
        }

        var item = _editing ?? new ActionItem { Kind = ActionTriggerKind.Launch };
        item.DisplayName = name;
        // The target is saved as typed, with any environment variables left unexpanded.
        item.LaunchPath = target;
        item.LaunchArguments = ArgumentsTextBox.Text.Trim();
        var wd = WorkingDirectoryTextBox.Text.Trim();
        item.LaunchWorkingDirectory = string.IsNullOrEmpty(wd) ? null : wd;
        // IsChecked is nullable, so an indeterminate box counts as false.
        item.LaunchAsAdministrator = RunAsAdminCheckBox.IsChecked == true;

        Result = item;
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
