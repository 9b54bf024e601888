/*
 * Shows a QR code built from the given text in a fixed-width dialog, with a countdown that closes
 * the window once the pairing lifetime in PairingPayload.ValidFor has passed. The constructor
 * renders the QR into a bitmap, builds the layout, starts a one-second timer and runs Tick once
 * itself. When the window opens it asks Windows to leave it out of screen captures. When it closes
 * it stops the timer and disposes the bitmap.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Privalix.Core.Sync;
using QRCoder;

namespace Privalix.Desktop.Views;

public sealed class PairingWindow : Window
{
    private readonly DispatcherTimer _countdown;
    private readonly TextBlock _remaining;
    private readonly DateTimeOffset _expiresAt;

    public PairingWindow(string qrText)
    {
        _remaining = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        // The expiry starts when the window is constructed, not when it is shown, so any delay
        // before Show counts against the countdown.
        _expiresAt = DateTimeOffset.UtcNow + PairingPayload.ValidFor;

        Title = "Telefon ekle";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var image = new Image
        {
            Source = Render(qrText),
            Width = 300,
            Height = 300,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var close = new Button
        {
            Content = "Kapat",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        close.Classes.Add("outline");
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = "Telefonu ekle",
                    FontSize = 18,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                },
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "iPhone'da Privalix'i aç: Ayarlar → \"Bilgisayardaki Privalix ile eşleştir\" ve bu kodu okut. Kod birkaç dakika geçerli ve tek kullanımlık.",
                },
                new Border
                {
                    Background = Brushes.White,
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(10),
                    Child = image,
                },
                _remaining,
                close,
            },
        };

        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => Tick();
        _countdown.Start();
        // Calling Tick directly fills the label at once; otherwise it would stay empty until the
        // first timer tick a second later.
        Tick();

        Opened += (_, _) => ExcludeFromCapture();
        // Stopping the timer here keeps Tick from running on a closed window; the bitmap is
        // disposed and detached so the Image no longer holds it.
        Closed += (_, _) =>
        {
            _countdown.Stop();
            (image.Source as IDisposable)?.Dispose();
            image.Source = null;
        };
    }

    private void Tick()
    {
        // The time left is recomputed from the UTC clock on every tick, so a late or skipped tick
        // cannot make the countdown drift.
        var left = _expiresAt - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            Close();
            return;
        }
        // For example, 125 seconds left is shown as "2:05".
        _remaining.Text = $"Kalan süre: {left:m\\:ss}";
    }

    private static Bitmap Render(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var qr = new PngByteQRCode(data);
        // This draws 10 pixels per QR module, which gives an image larger than the 300×300 Image,
        // so it is scaled down when shown.
        var png = qr.GetGraphic(10);

        using var stream = new System.IO.MemoryStream(png);
        return new Bitmap(stream);
    }

    // Keep the code off the shoulder: Windows will not composite this window into
    // screenshots, screen recordings, or screen shares. This closes the casual leak
    // (someone glancing at the screen); it does not stop a camera pointed at the
    // monitor, which is why the window also shows a countdown and kills itself.
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    private void ExcludeFromCapture()
    {
        // On other platforms the window stays capturable, and the countdown is its only limit.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        // If no native handle is available, the call is skipped and the window stays capturable.
        if (TryGetPlatformHandle() is { } handle)
        {
            SetWindowDisplayAffinity(handle.Handle, 0x11);
        }
    }
}
