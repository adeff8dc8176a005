/*
 * Renders a pinboard frame from a PinboardStore created once per window for Instance.Name,
 * redrawing the whole board after every add, edit, delete or reminder change. BuildCard makes one
 * card per item by kind and records in _cardEditTargets the element whose screen bounds place the
 * edit overlay. Edits go through BeginEditCard, which writes the new text or link to the item,
 * saves the store and redraws. A 30-second timer, started on the first show, asks the store for
 * due reminders and shows a toast for each.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using obleTor.Core;
using obleTor.Properties;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Pinboard frames: a toolbar adds notes, file, folder and web links, RSS feeds, images and maps
/// as cards kept in the frame's PinboardStore. Notes and links are edited in place; a card's menu
/// deletes it or sets its reminder, which a timer turns into a toast once it comes due.
/// </summary>
public partial class obleTorWindow
{
    private PinboardStore? _pinboard;
    private DispatcherTimer? _reminderTimer;
    /// <summary>
    /// Cleared and refilled by every render, as the old elements are discarded; AddCard looks a new
    /// item up here to open its editor.
    /// </summary>
    private readonly Dictionary<PinboardItem, FrameworkElement> _cardEditTargets = new();

    partial void ShowPinboardContent()
    {
        // The store is made on the first show and reused by later redraws.
        _pinboard ??= new PinboardStore(Instance.Name);
        if (_reminderTimer == null)
        {
            // This constructor starts the timer; the first check runs now instead of 30 seconds
            // later. The null test keeps a single timer and a single Closed handler however often
            // the content is shown.
            _reminderTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) => ShowDueReminders(), Dispatcher);
            Closed += (_, _) => _reminderTimer.Stop();
            ShowDueReminders();
        }
        RenderPinboard();
    }

    private void RenderPinboard()
    {
        var toolbar = new WrapPanel { Margin = new Thickness(4, 2, 4, 2) };
        AddPinboardTool(toolbar, "📝", Lang.PinboardToolbar_AddNote, () => AddCard(PinboardItemKind.Text));
        AddPinboardTool(toolbar, "📄", Lang.PinboardToolbar_AddFileLink, () =>
        {
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == true) AddCard(PinboardItemKind.LocalLink, dialog.FileName);
        });
        AddPinboardTool(toolbar, "📁", Lang.PinboardToolbar_AddFolderLink, () =>
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog(this) == true) AddCard(PinboardItemKind.LocalLink, dialog.FolderName);
        });
        AddPinboardTool(toolbar, "🌐", Lang.PinboardToolbar_AddWebLink, () => AddCard(PinboardItemKind.WebLink));
        AddPinboardTool(toolbar, "📰", Lang.PinboardToolbar_AddRssFeed, () => AddCard(PinboardItemKind.RssFeed));
        AddPinboardTool(toolbar, "🖼", Lang.PinboardToolbar_AddImage, () =>
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp" };
            if (dialog.ShowDialog(this) == true) AddCard(PinboardItemKind.Image, dialog.FileName);
        });
        AddPinboardTool(toolbar, "🗺", Lang.PinboardToolbar_AddMap, () => AddCard(PinboardItemKind.Map));

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        _cardEditTargets.Clear();
        if (_pinboard!.Items.Count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = Lang.obleTor_PinboardEmptyPrompt, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12),
            });
        }
        else
        {
            var cards = new StackPanel();
            foreach (PinboardItem item in _pinboard.Items) cards.Children.Add(BuildCard(item));
            root.Children.Add(new ScrollViewer { Content = cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        ShowKindContent(root);
    }

    private static void AddPinboardTool(Panel toolbar, string glyph, string text, Action onClick)
    {
        var button = new Button { Content = glyph, ToolTip = text, Margin = new Thickness(1), Padding = new Thickness(5, 1, 5, 1) };
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        button.Click += (_, _) => onClick();
        toolbar.Children.Add(button);
    }

    /// <summary>Adds a card; a new note, web link or feed opens its editor at once.</summary>
    private void AddCard(PinboardItemKind kind, string link = "")
    {
        var item = new PinboardItem { Kind = kind, Link = link };
        _pinboard!.Add(item);
        RenderPinboard();
        // Only cards added without a link open the editor at once: notes, web links and feeds.
        // File, folder and image cards arrive with a link, and map cards register no edit target.
        // Loaded priority waits until the new element is laid out, so its screen bounds exist.
        if (link.Length == 0 && _cardEditTargets.TryGetValue(item, out FrameworkElement? target))
            Dispatcher.BeginInvoke(() => BeginEditCard(item, target), DispatcherPriority.Loaded);
    }

    private FrameworkElement BuildCard(PinboardItem item)
    {
        var body = new StackPanel();
        // Alpha 40 over white gives each card a faint light tint over the background.
        var card = new Border
        {
            Child = body, Margin = new Thickness(6, 3, 6, 3), Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
        };
        switch (item.Kind)
        {
            case PinboardItemKind.Text:
                body.Children.Add(new TextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap, MinHeight = 16 });
                // A note is edited by clicking anywhere on its card.
                card.MouseLeftButtonUp += (_, _) => BeginEditCard(item, card);
                _cardEditTargets[item] = card;
                break;
            case PinboardItemKind.LocalLink:
                // The file or folder name is shown; a root such as "D:\" has none after trimming,
                // so the full link is shown instead.
                string name = Path.GetFileName(item.Link.TrimEnd('\\', '/'));
                body.Children.Add(LinkLine(item, (Directory.Exists(item.Link) ? "📁 " : "📄 ") + (name.Length > 0 ? name : item.Link), true));
                break;
            case PinboardItemKind.WebLink:
                body.Children.Add(LinkLine(item, "🌐 " + item.Link, true));
                break;
            case PinboardItemKind.RssFeed:
                body.Children.Add(LinkLine(item, "📰 " + item.Link, false));
                var titles = new StackPanel();
                var status = new TextBlock { Opacity = 0.7, FontSize = 11, TextWrapping = TextWrapping.Wrap };
                body.Children.Add(titles);
                body.Children.Add(status);
                // A feed loads only once a URL is set; its titles and status fill in when the read
                // completes.
                if (item.Link.Length > 0) LoadFeed(item.Link, titles, status);
                break;
            case PinboardItemKind.Image:
                body.Children.Add(LinkLine(item, "🖼 " + Path.GetFileName(item.Link), true));
                body.Children.Add(new Image { Source = LoadPinboardImage(item.Link), MaxHeight = 240, Stretch = Stretch.Uniform });
                break;
            case PinboardItemKind.Map:
                // 0 pins shows NoPins, 1 shows OnePin, and 3 fills the PinCount format with 3.
                int n = item.MapPins.Count;
                body.Children.Add(new TextBlock { Text = "🗺 " + Lang.PinboardMap_CardTitle, FontWeight = FontWeights.SemiBold });
                body.Children.Add(new TextBlock
                {
                    Text = n == 0 ? Lang.PinboardMap_NoPins : n == 1 ? Lang.PinboardMap_OnePin : string.Format(Lang.PinboardMap_PinCount, n),
                    Opacity = 0.7,
                });
                card.Cursor = Cursors.Hand;
                card.MouseLeftButtonUp += (_, _) =>
                {
                    // The dialog is modal and the board redraws after it closes, so pin changes
                    // show on the card.
                    new MapDialog(item, _pinboard!) { Owner = this }.ShowDialog();
                    RenderPinboard();
                };
                break;
        }
        // "g" prints the short date and time of the current culture.
        if (item.ReminderAt is { } at)
            body.Children.Add(new TextBlock { Text = "⏰ " + at.ToString("g"), Opacity = 0.7, FontSize = 11 });

        card.ContextMenu = new ContextMenu();
        // The entry reads Set or Change depending on whether a reminder exists; a dialog confirmed
        // as Cleared removes the reminder.
        AddMenuItem(card.ContextMenu, item.ReminderAt == null ? Lang.PinboardContextMenu_SetReminder : Lang.PinboardContextMenu_ChangeReminder, () =>
        {
            var dialog = new PinboardReminderDialog(item.ReminderAt) { Owner = this };
            if (dialog.ShowDialog() == true) SetReminder(item, dialog.Cleared ? null : dialog.SelectedDate);
        });
        if (item.ReminderAt != null)
            AddMenuItem(card.ContextMenu, Lang.PinboardContextMenu_RemoveReminder, () => SetReminder(item, null));
        card.ContextMenu.Items.Add(new Separator());
        AddMenuItem(card.ContextMenu, Lang.PinboardContextMenu_Delete, () => { _pinboard!.Remove(item); RenderPinboard(); });
        return card;
    }

    /// <summary>A card's link line: the caption opens the link when asked, the pen edits it in place.</summary>
    private FrameworkElement LinkLine(PinboardItem item, string caption, bool opens)
    {
        var line = new DockPanel();
        var edit = new Button { Content = "✎", Padding = new Thickness(4, 0, 4, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        // The pen opens the editor over the whole line, not just the caption.
        edit.Click += (_, _) => BeginEditCard(item, line);
        DockPanel.SetDock(edit, Dock.Right);
        line.Children.Add(edit);
        var text = new TextBlock { Text = caption, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = item.Link };
        // Feed captions are passed false and do not open; the other link kinds open their link
        // through the shell on click.
        if (opens)
        {
            text.Cursor = Cursors.Hand;
            text.MouseLeftButtonUp += (_, _) => OpenWithShell(item.Link);
        }
        line.Children.Add(text);
        // For link cards the line, not the card, is the edit target, so the overlay sits over the
        // link line.
        _cardEditTargets[item] = line;
        return line;
    }

    private void BeginEditCard(PinboardItem item, FrameworkElement target)
    {
        bool note = item.Kind == PinboardItemKind.Text;
        // An empty web link or feed starts from the placeholder text; notes edit their text and
        // other cards their link.
        string current = note ? item.Text
            : item.Link.Length == 0 && item.Kind is PinboardItemKind.WebLink or PinboardItemKind.RssFeed ? Lang.obleTor_PinboardWebLinkPlaceholder
            : item.Link;
        PinboardEditOverlayWindow.Show(this, ScreenBoundsOf(target), current, note, text =>
        {
            // A null result means the editor was dismissed, and nothing changes.
            if (text == null) return;
            // Note text is kept as typed; links are trimmed.
            if (note) item.Text = text;
            else item.Link = text.Trim();
            _pinboard!.Save();
            RenderPinboard();
        });
    }

    /// <summary>
    /// async void, so BuildCard does not wait: the card appears at once and the titles arrive later
    /// in the panels passed in.
    /// </summary>
    private static async void LoadFeed(string url, Panel titles, TextBlock status)
    {
        var (list, error) = await PinboardFeed.ReadAsync(url);
        // The status shows the update time on success or the error text on failure; titles are
        // then added for whatever list came back.
        status.Text = error == null ? string.Format(Lang.obleTor_PinboardRssUpdated, DateTime.Now.ToShortTimeString())
            : string.Format(Lang.obleTor_PinboardRssFailed, error);
        foreach (string title in list)
            titles.Children.Add(new TextBlock { Text = "• " + title, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = title });
    }

    private static ImageSource? LoadPinboardImage(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so it is not held open afterwards;
            // decoding at 400 pixels wide keeps memory small, with the height scaled to match.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 400;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            // A missing or unreadable image is logged and gives null, leaving the card's image
            // area empty.
            CrashLogger.LogDebug($"Pinboard image {path} failed: {ex.Message}");
            return null;
        }
    }

    private void SetReminder(PinboardItem item, DateTime? at)
    {
        item.ReminderAt = at;
        _pinboard!.Save();
        RenderPinboard();
    }

    /// <summary>Shows a toast for each card whose reminder has come due; the store clears them.</summary>
    private void ShowDueReminders()
    {
        List<PinboardItem> due = _pinboard!.TakeDueReminders(DateTime.Now);
        foreach (PinboardItem item in due)
        {
            new ToastContentBuilder()
                .AddText(Lang.obleTor_PinboardReminderToastTitle)
                .AddText(new[] { item.Text, item.Link, Lang.PinboardMap_CardTitle }.First(s => s.Length > 0))
                .Show();
        }
        // The board redraws only when something came due, so the cleared reminder lines disappear.
        if (due.Count > 0) RenderPinboard();
    }
}
