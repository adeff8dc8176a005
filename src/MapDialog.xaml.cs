/*
 * A WPF window shows an item's map pins on a local Leaflet page inside WebView2 and keeps them in
 * sync with that page. On first load it creates the WebView2 core, hooks message and navigation
 * events, and then navigates to map.html. After a successful navigation the item's pins are sent
 * to the page as JSON. "pin" and "unpin" messages from the page add or remove a pin on the item
 * and then save the store.
 */
using Microsoft.Web.WebView2.Core;
using obleTor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace obleTor;

public partial class MapDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly PinboardItem _item;
    private readonly PinboardStore _store;
    private bool _initialized;

    public MapDialog(PinboardItem item, PinboardStore store)
    {
        InitializeComponent();
        _item = item;
        _store = store;
        Title = Properties.Lang.PinboardMap_DialogTitle;
        Loaded += MapDialog_Loaded;
    }

    private async void MapDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once, and this guard keeps the event handlers from being
        // attached twice. A second attachment would add each posted pin twice.
        if (_initialized)
        {
            return;
        }
        _initialized = true;

        try
        {
            var env = await Util.WebView2Environment.GetAsync();
            await MapWebView.EnsureCoreWebView2Async(env);
            MapWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Handlers are attached before Source is set, so the first NavigationCompleted is not
            // missed.
            MapWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            MapWebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;

            string path = Path.Combine(AppContext.BaseDirectory, "Resources", "Leaflet", "map.html");
            MapWebView.Source = new Uri(path);
        }
        catch (Exception ex)
        {
            LoadingText.Text = string.Format(Properties.Lang.PinboardMap_LoadFailed, ex.Message);
        }
    }

    private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The loading text is hidden even when navigation fails, but pins are only pushed after a
        // success.
        LoadingText.Visibility = Visibility.Collapsed;
        if (!e.IsSuccess)
        {
            return;
        }
        // Push existing pins down to the map.
        var pins = new List<object>();
        foreach (var pin in _item.MapPins)
        {
            pins.Add(new { id = pin.Id, lat = pin.Lat, lng = pin.Lng, label = pin.Label });
        }
        string json = JsonSerializer.Serialize(pins);
        // The serialized array is inserted directly as a JavaScript literal argument, and the
        // script's result is not awaited.
        MapWebView.CoreWebView2.ExecuteScriptAsync($"window.loadPins({json});");
    }

    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string? json = e.TryGetWebMessageAsString();
            if (json == null) { return; }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A message with no "type" leaves this null, so neither branch runs and nothing is
            // saved.
            string? type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

            if (type == "pin")
            {
                // A missing id, lat or lng makes GetProperty throw, and the catch below drops the
                // message. An id of JSON null gets a fresh GUID, and a missing or null label
                // becomes "".
                var pin = new MapPin
                {
                    Id = root.GetProperty("id").GetString() ?? Guid.NewGuid().ToString("N"),
                    Lat = root.GetProperty("lat").GetDouble(),
                    Lng = root.GetProperty("lng").GetDouble(),
                    Label = root.TryGetProperty("label", out var lab) ? lab.GetString() ?? "" : ""
                };
                _item.MapPins.Add(pin);
                _store.Save();
            }
            else if (type == "unpin")
            {
                string? id = root.TryGetProperty("id", out var pid) ? pid.GetString() : null;
                if (id == null) { return; }
                // The scan runs from the end, so with duplicate ids only the last match is
                // removed. Save runs even when no pin matched.
                for (int i = _item.MapPins.Count - 1; i >= 0; i--)
                {
                    if (_item.MapPins[i].Id == id)
                    {
                        _item.MapPins.RemoveAt(i);
                        break;
                    }
                }
                _store.Save();
            }
        }
        catch { /* malformed message — ignore */ }
    }
}
