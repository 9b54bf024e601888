/*
 * A window that lists the devices linked to the Privalix Bulut account and lets the user remove
 * any device other than this computer. LoadAsync fetches the list through a fresh SyncClient and
 * builds one card per device with Row. Each card's remove button calls RemoveAsync, which asks for
 * confirmation, removes the device and then reloads the list. Errors are shown in the explanation
 * text or in a dialog rather than thrown.
 */
using System.Windows;
using System.Windows.Controls;
using Privalix.App.Services;
using Privalix.Core.Sync;

namespace Privalix.App.Views;

/// <summary>Cihazlar penceresi — Privalix Bulut'a bağlı cihazları listeler; bu bilgisayar dışındaki cihazlar hesaptan kaldırılabilir.</summary>
public partial class DevicesWindow : Window
{
    /// <summary>
    /// A factory, not a shared instance: every load and every removal creates its own client and
    /// disposes it when that operation ends.
    /// </summary>
    private readonly Func<SyncClient> _client;

    public DevicesWindow(Func<SyncClient> client)
    {
        _client = client;
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Emptying the rows up front means a null list or a failed fetch leaves the list empty
        // rather than showing stale rows.
        DeviceRows.Children.Clear();

        try
        {
            using var client = _client();
            var list = await client.GetDevicesAsync();

            // A null result means the server does not offer the device list, which is reported
            // differently from an exception.
            if (list is null)
            {
                ExplanationText.Text = "Sunucu cihaz listesini henüz desteklemiyor.";
                return;
            }

            // When the server sends no limit, 5 is shown. For example, a null Limit with three
            // devices reads "en çok 5 cihazda … şu an 3 cihaz bağlı".
            ExplanationText.Text =
                $"Privalix Bulut hesabın en çok {list.Limit ?? 5} cihazda kullanılabilir; şu an {list.Devices.Count} cihaz bağlı. " +
                "30 gün açılmayan cihaz kendiliğinden listeden düşer. Kaldırdığın cihaz, yer varsa yeniden bağlanabilir.";

            // Cleared again here, so a reload that overlapped this one leaves no rows of its own.
            DeviceRows.Children.Clear();
            foreach (var device in list.Devices)
            {
                // The card for this computer is the one whose Id equals the list's Current value.
                DeviceRows.Children.Add(Row(device, device.Id == list.Current));
            }
        }
        catch (Exception ex)
        {
            ExplanationText.Text = "Cihazlar alınamadı: " + ex.Message;
        }
    }

    private UIElement Row(DeviceInfo device, bool isThis)
    {
        string name = string.IsNullOrWhiteSpace(device.Name) ? "Adsız cihaz" : device.Name;
        // LastSeen is converted to local time before formatting, so it shows the viewer's clock
        // time.
        string subtitle = $"{PlatformName(device.Platform)} · son görülme {device.LastSeen.ToLocalTime():d MMM yyyy HH:mm}";

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = isThis ? name + "  (bu bilgisayar)" : name,
            Style = (Style)FindResource("Body"),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = subtitle,
            Style = (Style)FindResource("Muted"),
            Margin = new Thickness(0, 2, 0, 0),
        });

        // "Bu bilgisayar" satırının kendini silmesi mantıksız — Kaldır yok.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);

        if (!isThis)
        {
            var remove = new Button
            {
                Content = "Kaldır",
                Style = (Style)FindResource("OutlineButton"),
                Margin = new Thickness(12, 0, 0, 0),
            };
            // The handler captures this device and its display name, so the confirmation shows
            // "Adsız cihaz" for unnamed devices.
            remove.Click += async (_, _) => await RemoveAsync(device, name);
            Grid.SetColumn(remove, 1);
            grid.Children.Add(remove);
        }

        return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 8), Child = grid };
    }

    private async Task RemoveAsync(DeviceInfo device, string name)
    {
        if (!Dialogs.Confirm(this, "\"" + name + "\" Privalix Bulut hesabından kaldırılsın mı? O cihazdaki notlar silinmez; yalnızca eşitlenmez (yer açılırsa yeniden bağlanabilir).", "Onay"))
        {
            return;
        }

        try
        {
            using var client = _client();
            bool ok = await client.RemoveDeviceAsync(device.Id);
            // A false result is reported like an exception. In either case the list is reloaded
            // afterwards.
            if (!ok)
            {
                Dialogs.Error(this, "Cihaz kaldırılamadı.", "Privalix");
            }
        }
        catch (Exception ex)
        {
            Dialogs.Error(this, "Cihaz kaldırılamadı: " + ex.Message, "Privalix");
        }

        // The reload also runs after a failure, so the list always reflects the server's current
        // state once the confirmation was accepted.
        await LoadAsync();
    }

    /// <summary>
    /// Matches only these exact lowercase values; any other platform string, including a different
    /// case, shows as "Cihaz".
    /// </summary>
    internal static string PlatformName(string platform) => platform switch
    {
        "windows" => "Windows",
        "mac" => "Mac",
        "ios" => "iPhone / iPad",
        "android" => "Android",
        _ => "Cihaz",
    };

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
