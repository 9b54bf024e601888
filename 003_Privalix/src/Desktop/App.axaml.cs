using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Privalix.Client;
using Privalix.Core.Vault;
using Privalix.Desktop.Services;
using Privalix.Desktop.Views;

namespace Privalix.Desktop;

/// <summary>
/// Avalonia uygulama girişi (P-20).
///
/// Pencere akışı:
///   Unlock → Ana pencere → (Kilitle) → Unlock → …
/// </summary>
public class App : Avalonia.Application
{
    private AppSettings _settings = new();
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private PrivalixVault? _vault;
    private MainWindow? _main;
    private SyncScheduler? _sync;
    private bool _shuttingDown;
    private bool _lockInProgress;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Name = "Privalix";
        NativeMenu.SetMenu(this, BuildAppMenu());
    }

    /// <summary>
    /// Privalix uygulama menüsü ("Privalix Hakkında", "Ayarlar…"); ayarlar öğesi
    /// yalnızca ana pencere açıkken etki eder.
    /// </summary>
    private NativeMenu BuildAppMenu()
    {
        var about = new NativeMenuItem("Privalix Hakkında");
        about.Click += (_, _) => _ = ShowAboutAsync();

        var settingsItem = new NativeMenuItem("Ayarlar…");
        settingsItem.Click += (_, _) => _main?.Model.OpenSettingsCommand.Execute(null);

        return new NativeMenu
        {
            Items =
            {
                about,
                new NativeMenuItemSeparator(),
                settingsItem
            }
        };
    }

    /// <summary>
    /// Basit "Privalix Hakkında" penceresi — uygulama sürümü derlemeden okunuyor.
    /// </summary>
    private async Task ShowAboutAsync()
    {
        // Prefers the active window so the dialog sits over whatever the user is looking at, and
        // falls back to MainWindow; if neither exists, nothing is shown.
        var hostWindow = _desktop?.Windows.FirstOrDefault(w => w.IsActive)
                         ?? _desktop?.MainWindow;
        if (hostWindow is null)
        {
            return;
        }

        var version = typeof(App).Assembly.GetName().Version;
        await Dialogs.InfoAsync(
            hostWindow,
            $"Privalix {version?.ToString(3)}\n" +
            "Kişisel, uçtan uca şifreli not defteri.\n\n" +
            "© Valtario OU · privalix.valtario.example",
            "Privalix Hakkında");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // Settings are loaded before the theme is applied and before the unlock window is
            // built, since both read from them.
            _settings = AppSettings.Load();
            // P-52: hangi cihaz platformunda çalışıyorsa işaretle.
            _settings.ConfigureSyncDevice(OperatingSystem.IsMacOS() ? "mac" : "windows");
            ApplyTheme(_settings.Theme);

            // Kapanış isteğinde son senk gönderimi + vault temizliği.
            desktop.ShutdownRequested += (_, _) => OnShuttingDown();

            ShowUnlockScreen();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Aktif Avalonia tema varyantı şu an koyu mu?</summary>
    public static bool IsDark => Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>
    /// Seçilen temayı (Açık/Koyu/Sistem) uygulamanın tema varyantı olarak ayarlar.
    /// </summary>
    public static void ApplyTheme(AppTheme theme)
    {
        if (Current is null)
        {
            return;
        }

        ThemeVariant variant = theme switch
        {
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

        Current.RequestedThemeVariant = variant;
        // App.axaml tema sözlükleri (WindowBg/Surface/TextBrush/...) varyanta
        // göre otomatik çözülüyor (ThemeDictionaries) — ApplyTheme yalnızca
        // RequestedThemeVariant'ı değiştiriyor.
    }

    private void ShowUnlockScreen()
    {
        if (_desktop is null)
        {
            return;
        }

        var window = new UnlockWindow(_settings);
        window.Unlocked += vault =>
        {
            // _vault must be assigned before window.Close() so that the Closed handler sees an
            // open vault and does not shut down.
            _vault = vault;
            ShowMainWindow();
            window.Close();
        };
        // Closing the unlock window without unlocking quits the app, because _vault is still null
        // at that point. After a successful unlock, _vault is set before Close runs, so this does
        // not fire.
        window.Closed += (_, _) =>
        {
            if (_vault is null)
            {
                Shutdown();
            }
        };
        // Makes the unlock window the lifetime's MainWindow, so it becomes the host window while
        // the app is locked.
        _desktop.MainWindow = window;
        window.Show();
    }

    private void ShowMainWindow()
    {
        if (_vault is null || _desktop is null)
        {
            return;
        }

        _main = new MainWindow(_vault, _settings);
        _main.LockRequested += OnLockRequested;
        _main.Closed += OnMainClosed;
        _desktop.MainWindow = _main;
        _main.Show();
        _main.Activate();
        StartSyncScheduler();
        // P-66: tek seferlik arka plan güncelleme denetimi (macOS DMG).
        _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// P-66: yeni macOS sürümü yayımlanmış mı? En fazla 20 saatte bir; yalnızca
    /// yeni sürüm varsa durum metni + "İndir" önerisi — otomatik
    /// indirilmiyor/kurulmuyor.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        if (!OperatingSystem.IsMacOS() || !_settings.AutoUpdate)
        {
            return;
        }

        // Throttles checks to one per 20 hours. For example, a check at 08:00 UTC skips every
        // launch until 04:00 UTC the next day.
        if (_settings.LastUpdateCheckUtc is { } last &&
            DateTimeOffset.UtcNow - last < TimeSpan.FromHours(20))
        {
            return;
        }

        var result = await MacUpdates.CheckAsync();
        // The time is saved after any completed check, even one that finds no update. If
        // CheckAsync throws, nothing is saved.
        _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
        _settings.Save();
        // The main window may already be gone, for example after a lock, by the time the check
        // returns.
        if (!result.HasUpdate || _main is null)
        {
            return;
        }

        var manifest = result.Manifest!;
        _main.Model.StatusText = $"Privalix {manifest.Version} yayında — Ayarlar → Güncelleme.";
        var accepted = await Dialogs.ConfirmAsync(
            _main,
            $"Privalix'in yeni sürümü ({manifest.Version}) yayında." +
            (string.IsNullOrWhiteSpace(manifest.Notes) ? "" : $"\n\n{manifest.Notes}") +
            $"\n\nİndirilsin mi? İnen dosyayı açıp Privalix'i Uygulamalar klasörüne sürüklemen yeterli; notların etkilenmez.",
            "Güncelleme");
        if (accepted)
        {
            AvaloniaShell.OpenUrl(MacUpdates.DownloadUrlFor(manifest));
        }
    }

    /// <summary>
    /// Açık vault + güncel ayarlarla arka plan senk zamanlayıcısını başlat/değiştir.
    /// </summary>
    private void StartSyncScheduler()
    {
        if (_vault is null || _main is null)
        {
            return;
        }

        // Disposes any previous scheduler first, so that restarting after a settings change never
        // leaves two schedulers running.
        _sync?.Dispose();
        // P-52: depolanan sunucu adresini normalize edip (gerekirse) kalıcılaştır.
        if (_settings.NormaliseSyncServer())
        {
            _settings.Save();
        }

        _sync = new SyncScheduler(_vault, _settings);
        var model = _main.Model;
        model.Sync = _sync;
        // Status events are marshalled onto the UI thread, and the handler drops them once
        // shutdown has begun.
        _sync.StatusChanged += text => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // P-53: sync callback'i kapanış başladıktan sonra gelebilir.
            if (_shuttingDown)
            {
                return;
            }

            model.StatusText = text;
            model.RefreshToolbar();
        });
        _sync.Start();
    }

    /// <summary>Ayar değişikliği sonrası canlı zamanlayıcıyı yeniden başlat.</summary>
    public void RestartSync() => StartSyncScheduler();

    private void OnLockRequested(object? sender, EventArgs e)
    {
        if (_lockInProgress)
        {
            return;
        }

        // Guards against re-entry: closing the main window below could raise a second lock request
        // while this one is still running.
        _lockInProgress = true;
        _sync?.RunFinalPush(TimeSpan.FromSeconds(4));
        _sync?.Dispose();
        _sync = null;

        if (_main is not null)
        {
            // Unhooks Closed before calling Close, otherwise closing the window for a lock would
            // call OnMainClosed and shut the app down.
            _main.LockRequested -= OnLockRequested;
            _main.Closed -= OnMainClosed;
            _main.PrepareForLock();
            _main.Close();
            _main = null;
        }

        // The vault is disposed only after the final push and after the main window has prepared
        // for the lock.
        _vault?.Dispose();
        _vault = null;

        _lockInProgress = false;
        ShowUnlockScreen();
    }

    private void OnMainClosed(object? sender, EventArgs e)
    {
        Shutdown();
    }

    /// <summary>Manuel kilitle — kilit isteğiyle aynı yol.</summary>
    public void Relock() => OnLockRequested(this, EventArgs.Empty);

    /// <summary>Uygulamayı kapat — son senk gönderimi ve vault temizliğinden sonra.</summary>
    public void Shutdown()
    {
        OnShuttingDown();
        _desktop?.Shutdown(0);
    }

    /// <summary>
    /// Runs at most once: both Shutdown() and the ShutdownRequested event reach here, and the flag
    /// stops a second final push or a second vault dispose.
    /// </summary>
    private void OnShuttingDown()
    {
        if (_shuttingDown)
        {
            return;
        }
        _shuttingDown = true;
        // The main window's last save comes first, so the final push carries the last edit.
        _main?.PrepareForLock();
        // The final push gets 6 seconds, against 4 when locking, and it must run before the
        // scheduler and vault are disposed, since the push needs both.
        _sync?.RunFinalPush(TimeSpan.FromSeconds(6));
        _sync?.Dispose();
        _sync = null;
        _vault?.Dispose();
        _vault = null;
        // Failures while saving settings are swallowed so that quitting always goes on.
        try
        {
            _settings.Save();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reports true when no App instance is current, so callers treat a missing application as
    /// already shutting down.
    /// </summary>
    public static bool IsShuttingDown => (Current as App)?._shuttingDown ?? true;
}
