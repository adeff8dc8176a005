// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// Text box that keeps the typed text in <see cref="Password"/> and shows only mask
/// characters. Raises <see cref="PasswordChanged"/> whenever the password changes.
/// </summary>
public class PasswordBox : TextBox
{
    public static readonly RoutedEvent PasswordChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(PasswordChanged), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(PasswordBox));

    private const char MaskChar = '\u2022';
    private string _password = string.Empty;
    private bool _masking;

    public PasswordBox()
    {
        // Undo would bring back mask text that no longer matches the password.
        IsUndoEnabled = false;
    }

    public event RoutedEventHandler PasswordChanged
    {
        add => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    public string Password
    {
        get => _password;
        set
        {
            value ??= string.Empty;
            if (value == _password)
            {
                return;
            }
            _password = value;
            ShowMask(value.Length);
            RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
        }
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        if (!_masking)
        {
            // Typed or pasted characters are still readable in Text at this point;
            // everything else in Text is mask characters standing for _password.
            string text = Text;
            string password = _password;
            foreach (TextChange change in e.Changes)
            {
                int offset = Math.Min(change.Offset, password.Length);
                int removed = Math.Min(change.RemovedLength, password.Length - offset);
                int start = Math.Min(change.Offset, text.Length);
                string added = text.Substring(start, Math.Min(change.AddedLength, text.Length - start));
                password = password.Remove(offset, removed).Insert(offset, added);
            }
            int caret = CaretIndex;
            ShowMask(password.Length);
            CaretIndex = Math.Min(caret, password.Length);
            if (password != _password)
            {
                _password = password;
                RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
            }
        }
        base.OnTextChanged(e);
    }

    private void ShowMask(int length)
    {
        string mask = new(MaskChar, length);
        if (Text == mask)
        {
            return;
        }
        _masking = true;
        try
        {
            Text = mask;
        }
        finally
        {
            _masking = false;
        }
    }
}
