using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Privalix.Core.Sync;

namespace Privalix.Desktop.Views;

/// <summary>
/// Devices linked to the Privalix Cloud account, and the way out of the plan's
/// device cap: a device that has not been used for a month — or that you remove
/// yourself — stops counting against the limit, and the next one in can sign in.
/// The cap itself, and how long inactive devices are kept, are properties of the
/// plan and come from the server rather than being written down here.
/// </summary>
public sealed class DevicesWindow : Window
{
    /// <summary>
    /// A factory rather than one client: each load and each removal creates its own client and
    /// disposes it when done.
    /// </summary>
    private readonly Func<SyncClient> _client;
    private readonly TextBlock _explanation = new() { TextWrapping = TextWrapping.Wrap, Text = "Yükleniyor…" };
    private readonly StackPanel _rows = new() { Spacing = 8 };

    public DevicesWindow(Func<SyncClient> client)
    {
        _client = client;
        Title = "Cihazlar";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _explanation.Classes.Add("muted");

        var rule = new Button { Content = "Kapat", HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        rule.Classes.Add("primary");
        rule.Click += (_, _) => Close();

        var root = new StackPanel { Margin = new Thickness(24, 20), Spacing = 12 };
        root.Children.Add(new TextBlock { Text = "Privalix Bulut cihazları", FontSize = 18, FontWeight = FontWeight.SemiBold });
        root.Children.Add(_explanation);
        root.Children.Add(new ScrollViewer { MaxHeight = 400, Content = _rows });
        root.Children.Add(rule);
        Content = root;

        // Loading starts only once the window is open, so the dialogs it may raise have an owner
        // that is already on screen.
        Opened += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Rows are cleared before fetching, so a reload after a removal never duplicates cards. If
        // the fetch fails, the list stays empty.
        _rows.Children.Clear();
        try
        {
            using var client = _client();
            var list = await client.GetDevicesAsync();
            // Null means the server offers no device listing. That is a different case from an
            // empty list, which still shows the limit text.
            if (list is null)
            {
                _explanation.Text = "Sunucu cihaz listesini henüz desteklemiyor.";
                return;
            }

            // A null Limit means the plan has no cap, so the wording drops the "at most N devices"
            // part.
            _explanation.Text = list.Limit is { } limit
                ? $"Privalix Bulut hesabın en çok {limit} cihazda kullanılabilir; şu an {list.Devices.Count} cihaz bağlı. "
                  + "30 gün açılmayan cihaz kendiliğinden listeden düşer. Kaldırdığın cihaz, yer varsa yeniden bağlanabilir."
                : $"Bu hesapta cihaz sınırı yok; son 30 günde {list.Devices.Count} cihaz bağlandı.";

            // The current device is found by matching its Id against list.Current. Only that row
            // is marked and left without a remove button. The rows are cleared again here, so a
            // reload that overlapped this one leaves no cards of its own behind.
            _rows.Children.Clear();
            foreach (var device in list.Devices)
                _rows.Children.Add(Row(device, isThis: device.Id == list.Current));
        }
        catch (Exception ex)
        {
            // Failures only change the explanation text; nothing is rethrown out of the async
            // event handler.
            _explanation.Text = "Cihazlar alınamadı: " + ex.Message;
        }
    }

    private Control Row(DeviceInfo device, bool isThis)
    {
        // A blank or whitespace-only name gets a placeholder, which is also used in the
        // confirmation prompt.
        var name = string.IsNullOrWhiteSpace(device.Name) ? "Adsız cihaz" : device.Name;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = isThis ? $"{name}  (bu bilgisayar)" : name,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var last = new TextBlock { Text = $"{PlatformName(device.Platform)} · son görülme {device.LastSeen.ToLocalTime():d MMM yyyy HH:mm}" };
        last.Classes.Add("muted");
        text.Children.Add(last);
        grid.Children.Add(text);

        // This computer cannot remove itself from the list.
        if (!isThis)
        {
            var remove = new Button { Content = "Kaldır", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            remove.Classes.Add("outline");
            remove.Click += async (_, _) => await RemoveAsync(device, name);
            Grid.SetColumn(remove, 1);
            grid.Children.Add(remove);
        }

        var card = new Border { Child = grid };
        card.Classes.Add("card");
        return card;
    }

    private async Task RemoveAsync(DeviceInfo device, string name)
    {
        var ok = await Dialogs.ConfirmAsync(this,
            $"\"{name}\" Privalix Bulut hesabından kaldırılsın mı? O cihazdaki notlar silinmez; yalnızca eşitlenmez (yer açılırsa yeniden bağlanabilir).",
            "Onay");
        if (!ok) return;

        try
        {
            using var client = _client();
            // A false result and an exception are both reported to the user. Either way, the
            // reload below runs so the rows match the server.
            if (!await client.RemoveDeviceAsync(device.Id))
                await Dialogs.ErrorAsync(this, "Cihaz kaldırılamadı.", "Privalix");
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, $"Cihaz kaldırılamadı: {ex.Message}", "Privalix");
        }
        await LoadAsync();
    }

    /// <summary>
    /// The match is case-sensitive; any unknown or differently cased value falls back to the
    /// generic label.
    /// </summary>
    private static string PlatformName(string platform) => platform switch
    {
        "windows" => "Windows",
        "mac" => "Mac",
        "ios" => "iPhone / iPad",
        "android" => "Android",
        _ => "Cihaz",
    };
}
