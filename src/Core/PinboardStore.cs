using System.Collections.ObjectModel;
using System.Text.Json;

namespace obleTor.Core;

/// <summary>One card on a pinboard frame.</summary>
public class PinboardItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public PinboardItemKind Kind { get; set; }

    /// <summary>A note's text, or a card's caption.</summary>
    public string Text { get; set; } = "";

    /// <summary>The file or folder path, the web or feed address, or the image path.</summary>
    public string Link { get; set; } = "";

    public List<MapPin> MapPins { get; set; } = [];
    public DateTime? ReminderAt { get; set; }
}

/// <summary>A pinboard frame's cards, kept as one JSON file per frame.</summary>
public class PinboardStore
{
    private readonly string _path;
    public ObservableCollection<PinboardItem> Items { get; } = [];

    public PinboardStore(string instanceName)
    {
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obleTor", "Pinboards", instanceName + ".json");
        Load();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            List<PinboardItem>? items = JsonSerializer.Deserialize<List<PinboardItem>>(File.ReadAllText(_path));
            foreach (PinboardItem item in items ?? []) Items.Add(item);
        }
        catch { }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(Items.ToList(), new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Add(PinboardItem item) { Items.Add(item); Save(); }
    public void Remove(PinboardItem item) { Items.Remove(item); Save(); }

    /// <summary>The cards whose reminder time has passed by now; their reminders are cleared and saved.</summary>
    public List<PinboardItem> TakeDueReminders(DateTime now)
    {
        List<PinboardItem> due = Items.Where(i => i.ReminderAt <= now).ToList();
        foreach (PinboardItem item in due) item.ReminderAt = null;
        if (due.Count > 0) Save();
        return due;
    }
}
