using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Toolkit.Uwp.Notifications;
using obleTor.Core;
using obleTor.Properties;
using Wpf.Ui.Controls;

namespace obleTor;

/// <summary>
/// Action frames: the frame's ActionStore items, one row each with its kind icon, name and last
/// result. A click runs the action through ActionRunner; the row's menu edits or deletes it, and
/// "+" asks for the kind of a new one and opens that kind's dialog.
/// </summary>
public partial class obleTorWindow
{
    private ActionStore? _actionStore;

    partial void ShowActionContent()
    {
        _actionStore ??= new ActionStore(Instance.Name);
        if (_actionStore.Items.Count == 0)
        {
            ShowPrompt(Lang.obleTor_ActionEmptyPrompt, "+", () => PickActionKind(PromptButton));
            return;
        }

        var list = new StackPanel();
        foreach (ActionItem item in _actionStore.Items)
            list.Children.Add(ActionRow(item));
        var add = new System.Windows.Controls.Button { Content = "+", Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) => PickActionKind(add);
        list.Children.Add(add);
        ShowKindContent(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    private UIElement ActionRow(ActionItem item)
    {
        var row = new DockPanel();
        var icon = new SymbolIcon(item.KindIcon, 16, false) { Margin = new Thickness(0, 0, 6, 0) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        if (item.LastTriggerSucceeded is bool ok)
        {
            var last = new TextBlock
            {
                Text = ok ? "\u2713" : "\u2717",
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = item.LastTriggeredAt?.ToLocalTime().ToString(),
            };
            DockPanel.SetDock(last, Dock.Right);
            row.Children.Add(last);
        }
        row.Children.Add(new TextBlock { Text = item.DisplayName, TextTrimming = TextTrimming.CharacterEllipsis });

        var button = new System.Windows.Controls.Button
        {
            Content = row,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 4, 6, 4),
            Foreground = (Brush)ContentHost.GetValue(TextElement.ForegroundProperty),
            ContextMenu = new ContextMenu(),
        };
        button.Click += (_, _) => RunAction(item);
        AddMenuItem(button.ContextMenu, Lang.Action_Edit, () => EditAction(item));
        AddMenuItem(button.ContextMenu, Lang.Action_Delete, () => { _actionStore!.Remove(item); ShowActionContent(); });
        return button;
    }

    private void PickActionKind(FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target };
        AddMenuItem(menu, Lang.Action_PickEmail, () => OpenActionDialog(new ActionEmailDialog(), null));
        AddMenuItem(menu, Lang.Action_PickShell, () => OpenActionDialog(new ActionShellDialog(), null));
        AddMenuItem(menu, Lang.Action_PickLaunch, () => OpenActionDialog(new ActionLaunchDialog(), null));
        AddMenuItem(menu, Lang.Action_PickHttp, () => OpenActionDialog(new ActionHttpDialog(), null));
        AddMenuItem(menu, Lang.Action_PickMqtt, () => OpenActionDialog(new ActionMqttDialog(), null));
        menu.IsOpen = true;
    }

    private void EditAction(ActionItem item)
    {
        Window? dialog = item.Kind switch
        {
            ActionTriggerKind.Email => new ActionEmailDialog(item),
            ActionTriggerKind.Shell => new ActionShellDialog(item),
            ActionTriggerKind.Launch => new ActionLaunchDialog(item),
            ActionTriggerKind.Http => new ActionHttpDialog(item),
            ActionTriggerKind.Mqtt => new ActionMqttDialog(item),
            _ => null,
        };
        if (dialog != null) OpenActionDialog(dialog, item);
    }

    /// <summary>Shows an Action*Dialog and adds, updates or removes the item it returns.</summary>
    private void OpenActionDialog(Window dialog, ActionItem? editing)
    {
        dialog.Owner = this;
        if (dialog.ShowDialog() != true) return;
        var (result, deleted) = dialog switch
        {
            ActionEmailDialog d => (d.Result, d.Deleted),
            ActionShellDialog d => (d.Result, d.Deleted),
            ActionLaunchDialog d => (d.Result, d.Deleted),
            ActionHttpDialog d => (d.Result, d.Deleted),
            ActionMqttDialog d => (d.Result, d.Deleted),
            _ => ((ActionItem?)null, false),
        };
        if (editing != null && deleted) _actionStore!.Remove(editing);
        else if (editing != null) _actionStore!.Update(editing);
        else if (result != null) _actionStore!.Add(result);
        ShowActionContent();
    }

    private async void RunAction(ActionItem item)
    {
        var (success, error) = await ActionRunner.TriggerAsync(item);
        _actionStore!.Update(item);
        ShowActionContent();
        new ToastContentBuilder()
            .AddText(item.DisplayName)
            .AddText(success ? Lang.Action_TriggerSucceeded : string.Format(Lang.Action_TriggerFailed, error))
            .Show();
    }
}
