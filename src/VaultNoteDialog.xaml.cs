using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace obleTor;

/// <summary>
/// Add / view / delete dialog for a vault note (title + secret).
///
/// Two modes, chosen by the constructor used:
///   Add mode   — empty fields, title and password both editable, a visible
///                Save button validates and commits.
///   View mode  — the title is shown read-only, the secret is masked by default
///                (with a show / hide toggle) and can be copied in one click.
///                Save is hidden, only Delete and Close remain.
/// </summary>
public partial class VaultNoteDialog : FluentWindow
{
    private bool _secretRevealed;

    public string NoteTitle { get; private set; }
    public string NoteSecret { get; private set; }
    public bool Deleted { get; private set; }

    /// <summary>Add mode: both fields empty and editable.</summary>
    public VaultNoteDialog()
    {
        InitializeComponent();

        Title = Properties.Lang.VaultNote_AddTitle;
        DialogTitleBar.Title = Properties.Lang.VaultNote_AddTitle;

        Loaded += (_, _) =>
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                TitleTextBox.Focus();
                Keyboard.Focus(TitleTextBox);
            }));
        };
    }

    private string _secretPlainText = "";

    /// <summary>
    /// View mode. Title is shown (already decrypted by the caller) but read-only;
    /// the secret is masked by default with a show/hide toggle and a copy
    /// button. No save button — only Delete and Close remain.
    /// </summary>
    public VaultNoteDialog(string title, string secret)
    {
        InitializeComponent();

        _secretPlainText = secret;

        Title = title;
        DialogTitleBar.Title = title;
        TitleTextBox.Text = title;
        TitleTextBox.IsReadOnly = true;

        SecretPasswordBox.Visibility = Visibility.Collapsed;
        SecretViewGrid.Visibility = Visibility.Visible;
        SecretDisplayBox.Text = MaskedPlaceholder();

        SaveButton.Visibility = Visibility.Collapsed;
        DeleteButton.Visibility = Visibility.Visible;
        CancelButton.Content = Properties.Lang.VaultNote_Close;
    }

    private static string MaskedPlaceholder() => new('•', 12);

    private void ToggleShowButton_Click(object sender, RoutedEventArgs e)
    {
        _secretRevealed = !_secretRevealed;
        SecretDisplayBox.Text = _secretRevealed ? _secretPlainText : MaskedPlaceholder();
        ToggleShowButton.Icon = new SymbolIcon(
            _secretRevealed ? SymbolRegular.EyeOff24 : SymbolRegular.Eye24,
            14, false);
    }

    private void CopySecretButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_secretPlainText);
        }
        catch
        {
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        string noteTitle = TitleTextBox.Text.Trim();
        string noteSecret = SecretPasswordBox.Password;

        if (string.IsNullOrEmpty(noteTitle) || string.IsNullOrEmpty(noteSecret))
        {
            ShowStatus(Properties.Lang.VaultNote_MissingFields);
            return;
        }

        NoteTitle = noteTitle;
        NoteSecret = noteSecret;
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
