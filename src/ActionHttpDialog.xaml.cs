/*
 * Builds or edits an HTTP action through a modal dialog. The parameterless constructor opens an
 * empty add form, while the other constructor copies an existing item's fields into the form and
 * shows the delete button. Save checks the required fields, writes the form into the item being
 * edited or into a new Http-kind item, exposes it as Result and closes with DialogResult true.
 * Delete also closes with true but sets only Deleted, leaving Result null, so callers must check
 * Deleted before reading Result.
 */
using System.Windows;
using obleTor.Core;
using obleTor.Properties;

namespace obleTor;

public partial class ActionHttpDialog
{
    private readonly ActionItem? _editing;

    public ActionHttpDialog()
    {
        InitializeComponent();
        Title = Lang.ActionHttp_AddTitle;
        DialogTitleBar.Title = Lang.ActionHttp_AddTitle;

        // Focus is queued at Render priority so that it runs after the window has been laid out;
        // only the add form moves focus this way.
        Loaded += (_, _) =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NameTextBox.Focus();
                System.Windows.Input.Keyboard.Focus(NameTextBox);
            }), System.Windows.Threading.DispatcherPriority.Render);
        };
    }

    public ActionHttpDialog(ActionItem existing)
    {
        InitializeComponent();
        _editing = existing;
        Title = Lang.ActionHttp_EditTitle;
        DialogTitleBar.Title = Lang.ActionHttp_EditTitle;
        NameTextBox.Text = existing.DisplayName;
        // The stored method is matched case-insensitively; if no entry matches, the combo box
        // keeps whatever selection it already had.
        foreach (System.Windows.Controls.ComboBoxItem item in MethodComboBox.Items)
        {
            if (string.Equals(item.Content as string, existing.HttpMethod, StringComparison.OrdinalIgnoreCase))
            {
                MethodComboBox.SelectedItem = item;
                break;
            }
        }
        UrlTextBox.Text = existing.HttpUrl;
        HeadersTextBox.Text = existing.HttpHeaders;
        BodyTextBox.Text = existing.HttpBody;
        DeleteButton.Visibility = Visibility.Visible;
    }

    public ActionItem? Result { get; private set; }
    public bool Deleted { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        var url = UrlTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url))
        {
            ShowStatus(Lang.ActionHttp_MissingFields);
            return;
        }

        // POST is used when no entry is selected.
        var method = (MethodComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "POST";

        var item = _editing ?? new ActionItem { Kind = ActionTriggerKind.Http };
        item.DisplayName = name;
        item.HttpMethod = method;
        item.HttpUrl = url;
        // Headers and body are stored untrimmed, exactly as typed.
        item.HttpHeaders = HeadersTextBox.Text;
        item.HttpBody = BodyTextBox.Text;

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
