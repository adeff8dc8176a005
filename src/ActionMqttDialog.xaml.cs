/*
 * Builds or edits an MQTT action with a broker, port, credentials, topic, payload and QoS level.
 * The edit constructor fills the form from an existing item, while the add constructor only
 * focuses the name box once the window has loaded. Save requires a name, broker and topic,
 * normalises the port and QoS values, and then returns the item through Result. Delete closes with
 * DialogResult true and sets Deleted instead of Result.
 */
using obleTor.Core;
using obleTor.Properties;
using System.Windows;

namespace obleTor;

public partial class ActionMqttDialog
{
    private readonly ActionItem? _editing;

    public ActionMqttDialog()
    {
        InitializeComponent();
        Title = Lang.ActionMqtt_AddTitle;
        DialogTitleBar.Title = Lang.ActionMqtt_AddTitle;

        Loaded += (_, _) =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NameTextBox.Focus();
                System.Windows.Input.Keyboard.Focus(NameTextBox);
            }), System.Windows.Threading.DispatcherPriority.Render);
        };
    }

    public ActionMqttDialog(ActionItem existing)
    {
        InitializeComponent();
        _editing = existing;
        Title = Lang.ActionMqtt_EditTitle;
        DialogTitleBar.Title = Lang.ActionMqtt_EditTitle;
        NameTextBox.Text = existing.DisplayName;
        BrokerTextBox.Text = existing.MqttBroker;
        // A stored port of zero or less is shown as the default 1883.
        PortTextBox.Text = existing.MqttPort > 0 ? existing.MqttPort.ToString() : "1883";
        UsernameTextBox.Text = existing.MqttUsername;
        PasswordBox.Password = existing.MqttPassword;
        TopicTextBox.Text = existing.MqttTopic;
        PayloadTextBox.Text = existing.MqttPayload;
        // The stored QoS selects the combo entry with the same index only when that index is in
        // range; otherwise the current selection is kept.
        if (existing.MqttQos >= 0 && existing.MqttQos < QosComboBox.Items.Count)
            QosComboBox.SelectedIndex = existing.MqttQos;
        DeleteButton.Visibility = Visibility.Visible;
    }

    public ActionItem? Result { get; private set; }
    public bool Deleted { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        var broker = BrokerTextBox.Text.Trim();
        var topic = TopicTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(broker) || string.IsNullOrEmpty(topic))
        {
            ShowStatus(Lang.ActionMqtt_MissingFields);
            return;
        }

        // Unparsable or non-positive input, such as "abc" or "0", silently becomes 1883 instead of
        // blocking the save.
        if (!int.TryParse(PortTextBox.Text.Trim(), out var port) || port <= 0)
            port = 1883;

        var item = _editing ?? new ActionItem { Kind = ActionTriggerKind.Mqtt };
        item.DisplayName = name;
        item.MqttBroker = broker;
        item.MqttPort = port;
        // The username is trimmed, but the password and payload are kept exactly as entered.
        item.MqttUsername = UsernameTextBox.Text.Trim();
        item.MqttPassword = PasswordBox.Password;
        item.MqttTopic = topic;
        item.MqttPayload = PayloadTextBox.Text;
        // SelectedIndex is -1 when nothing is selected, and that case is stored as QoS 0.
        item.MqttQos = QosComboBox.SelectedIndex >= 0 ? QosComboBox.SelectedIndex : 0;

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
