/*
 * Creates a new email action or edits an existing one in a single window. The edit constructor
 * preloads the fields and shows Delete, and both constructors call RefreshConnectionState, which
 * shows a connect prompt until an account is connected and the compose fields after that. Save
 * checks the required fields and then either updates the edited item in place or builds a new one,
 * exposing it through Result. Delete only sets Deleted and leaves the item untouched; both close
 * with DialogResult true, so callers must check Deleted to tell them apart, while Cancel closes
 * with false.
 */
#nullable enable
using System;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace obleTor;

/// <summary>
/// Create / edit dialog for an email trigger.
/// </summary>
public partial class ActionEmailDialog : FluentWindow
{
    /// <summary>
    /// Null in create mode; when set, Save changes this same instance instead of creating a new
    /// one.
    /// </summary>
    private readonly Core.ActionItem? _editing;
    public Core.ActionItem? Result { get; private set; }
    public bool Deleted { get; private set; }

    /// <summary>Create a new email trigger.</summary>
    public ActionEmailDialog()
    {
        InitializeComponent();
        Title = DialogTitleBar.Title = Properties.Lang.ActionEmail_AddTitle;
        RefreshConnectionState();
    }

    /// <summary>Edit an existing email trigger (Delete button shown).</summary>
    public ActionEmailDialog(Core.ActionItem existing)
    {
        InitializeComponent();
        _editing = existing;
        Title = DialogTitleBar.Title = Properties.Lang.ActionEmail_EditTitle;
        NameTextBox.Text = existing.DisplayName;
        ToTextBox.Text = existing.EmailTo;
        SubjectTextBox.Text = existing.EmailSubject;
        BodyTextBox.Text = existing.EmailBody;
        DeleteButton.Visibility = Visibility.Visible;
        RefreshConnectionState();
    }

    /// <summary>Show compose fields when connected, otherwise the connect prompt.</summary>
    private void RefreshConnectionState()
    {
        bool connected = Core.EmailAccountService.IsConnected();
        ConnectPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        ComposePanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

        if (connected)
        {
            // Focus is queued at Input priority, inside Loaded while the window is not loaded yet, so
            // the text box is laid out and can take keyboard focus.
            void FocusName() => Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    NameTextBox.Focus();
                    Keyboard.Focus(NameTextBox);
                }));
            if (IsLoaded) FocusName();
            else Loaded += (_, _) => FocusName();
        }
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the await so a second click cannot start another
        // attempt; on failure the connect prompt stays visible and the status text shows the
        // error.
        ConnectButton.IsEnabled = false;
        ConnectProgress.Visibility = Visibility.Visible;
        StatusTextBlock.Visibility = Visibility.Collapsed;
        bool ok = await Core.EmailAccountService.ConnectAsync();
        ConnectProgress.Visibility = Visibility.Collapsed;
        ConnectButton.IsEnabled = true;
        if (ok) RefreshConnectionState();
        else ShowStatus(Properties.Lang.ActionEmail_ConnectFailed);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Name, To and Subject are trimmed and must be non-empty, so a name of only spaces is
        // rejected; the body is kept exactly as typed and may be empty.
        string name = NameTextBox.Text.Trim();
        string to = ToTextBox.Text.Trim();
        string subject = SubjectTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(to) || string.IsNullOrEmpty(subject))
        {
            ShowStatus(Properties.Lang.ActionEmail_MissingFields);
            return;
        }
        var trigger = _editing ?? new Core.ActionItem { Kind = Core.ActionTriggerKind.Email };
        trigger.DisplayName = name;
        trigger.EmailTo = to;
        trigger.EmailSubject = subject;
        trigger.EmailBody = BodyTextBox.Text;
        Result = trigger;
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
