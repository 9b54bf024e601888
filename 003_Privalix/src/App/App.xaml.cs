/*
 * The code picks one of two startup paths. If the command-line arguments carry an update plan, it
 * runs only the applier window and exits. Otherwise it loads settings and shows the unlock dialog.
 * Once a vault is opened, it shows the main window, starts a sync scheduler and checks for updates
 * in the background. Locking tears down sync, the main window and the vault, then returns to the
 * unlock dialog. Closing the main window ends the app, and OnExit pushes pending changes, saves
 * settings, disposes the vault and may start a staged installer.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Privalix.Core.Vault;
using Privalix.Client;
using Privalix.Client.ViewModels;
using Privalix.App.Services;
using Privalix.App.Views;

namespace Privalix.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Static, so the background update flow, OnExit and any other caller share one
        /// UpdateService and its staged installer.
        /// </summary>
        public static UpdateService Updates { get; } = new();

        private AppSettings _settings = new AppSettings();
        /// <summary>
        /// Stays false on the applier path, so OnExit does not save the default AppSettings
        /// instance that was never loaded.
        /// </summary>
        private bool _settingsLoaded;
        private PrivalixVault? _vault;
        private MainWindow? _main;
        private SyncScheduler? _sync;
        /// <summary>
        /// Makes a second lock request return at once while one is already being handled.
        /// </summary>
        private bool _lockInProgress;
        private bool _shuttingDown;
        /// <summary>
        /// Static, so MarkUpdateForInstallOnExit can set these flags without an App instance;
        /// OnExit reads them.
        /// </summary>
        private static bool _installUpdateOnExit;
        private static bool _relaunchAfterInstall;

        /// <summary>
        /// Elle indirilen güncellemeyi uygulama kapanırken kurulmak üzere işaretler;
        /// istenirse kurulumdan sonra yeni sürüm yeniden açılır.
        /// </summary>
        public static void MarkUpdateForInstallOnExit(bool relaunch = false)
        {
            _installUpdateOnExit = true;
            // Uses OR-assignment, so once any caller asks for a relaunch, a later call with false
            // does not clear it.
            _relaunchAfterInstall |= relaunch;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Güncelleme uygulayıcı modu: pencere açıp dosyaları değiştirir ve yeni
            // sürümü başlatır. Bilinçli olarak ilk satırlarda: ne vault ne ayar —
            // hiçbirine dokunmaz.
            var applyPlan = UpdateService.ParseApplyPlan(e.Args);
            // Returns before the exception handlers, settings or vault are set up, so the applier
            // touches none of them.
            if (applyPlan is not null)
            {
                base.OnStartup(e);
                RunUpdateApplier(applyPlan);
                return;
            }

            base.OnStartup(e);
            // Hataları sessizce yutma: önce kayda geç, sonra kullanıcıya anlat.
            DispatcherUnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception crash)
                    LogCrash(crash);
            };
            _settings = AppSettings.Load();
            _settingsLoaded = true;
            _settings.ConfigureSyncDevice("windows");
            ThemeManager.Apply(_settings.Theme);
            ShowUnlockScreen();
        }

        /// <summary>
        /// Güncelleme uygulayıcı: ayar ve vault'a dokunmadan dosyaları değiştirir,
        /// sonucu gösterir ve kapanır.
        /// </summary>
        private async void RunUpdateApplier(UpdateService.ApplyPlan plan)
        {
            ThemeManager.Apply(Privalix.Client.AppTheme.Dark);
            var window = new UpdatingWindow();
            MainWindow = window;
            window.Show();
            var progress = new Progress<string>(window.SetStatus);
            // Apply runs on a pool thread. The Progress was created on the UI thread, so SetStatus
            // calls are posted back to the window.
            var outcome = await Task.Run(() => UpdateService.Apply(plan, progress));
            // Each of the three outcomes keeps its message visible before the window closes: 6
            // seconds on failure, 3 when not relaunched, 1.2 when the new version is starting.
            if (!outcome.Success)
            {
                window.SetStatus("Güncelleme tamamlanamadı");
                window.SetDetail(outcome.Message + "\nPrivalix'i elle açabilirsin; eski sürüm çalışmaya devam eder.");
                await Task.Delay(TimeSpan.FromSeconds(6));
            }
            else if (!outcome.Relaunched)
            {
                window.SetStatus("Güncelleme tamamlandı");
                window.SetDetail("Privalix'i kendin açabilirsin.");
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
            else
            {
                window.SetStatus("Privalix açılıyor…");
                await Task.Delay(TimeSpan.FromSeconds(1.2));
            }
            window.Close();
            Shutdown();
        }

        /// <summary>
        /// quiet is true after a lock from a minimized or inactive main window, so the unlock
        /// window opens minimized without taking focus.
        /// </summary>
        private void ShowUnlockScreen(bool quiet = false)
        {
            var unlock = new UnlockWindow(_settings);
            MainWindow = unlock;
            if (quiet)
            {
                unlock.ShowActivated = false;
                unlock.WindowState = WindowState.Minimized;
            }
            // ShowDialog blocks until the dialog closes. A cancel, or a dialog result without an
            // opened vault, ends the app.
            if (unlock.ShowDialog() != true || unlock.OpenedVault is null)
            {
                Shutdown();
                return;
            }
            _vault = unlock.OpenedVault;
            ShowMainWindow();
        }

        private void ShowMainWindow()
        {
            if (_vault is null) return;
            _main = new MainWindow(_vault, _settings);
            _main.LockRequested += OnLockRequested;
            _main.Closed += OnMainClosed;
            MainWindow = _main;
            _main.Show();
            _main.Activate();
            // The scheduler is started after the main window exists because it wires itself to
            // that window's view model. The update flow is not awaited, and it catches its own
            // exceptions.
            StartSyncScheduler();
            _ = RunUpdateFlowAsync();
        }

        private void StartSyncScheduler()
        {
            if (_vault is null || _main is null) return;
            // Disposes any earlier scheduler so two never run at once. Settings are saved only
            // when normalising actually changed the server value.
            _sync?.Dispose();
            if (_settings.NormaliseSyncServer())
                _settings.Save();
            _sync = new SyncScheduler(_vault, _settings);
            if (_main.DataContext is MainViewModel model)
            {
                model.Sync = _sync;
                // Status text is applied through the dispatcher so the view model is updated on
                // the UI thread.
                _sync.StatusChanged += text => Dispatcher.BeginInvoke(() =>
                {
                    // Uygulama kapanırken durum satırı artık güncellenmez.
                    if (_shuttingDown) return;
                    model.StatusText = text;
                    model.RefreshToolbar();
                });
            }
            _sync.Start();
        }

        /// <summary>
        /// Arka planda sürüm denetimi: yeni sürüm varsa indir, pencereye bildir ve
        /// uygulama kapanırken kurulsun. Hatalar kullanıcıya gösterilmez, yalnız kayda geçer.
        /// </summary>
        private async Task RunUpdateFlowAsync()
        {
            if (!_settings.AutoUpdate) return;
            // Skips the check when an installer is already staged, for example when ShowMainWindow
            // runs again after a lock and unlock.
            if (Updates.StagedInstaller is not null) return;
            try
            {
                UpdateService.CleanUpOldDownloads();
                var result = await Updates.CheckAsync();
                // The check time is recorded and saved even when no update is found.
                _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
                _settings.Save();
                if (!result.HasUpdate || result.Manifest is null)
                    return;

                await Updates.DownloadAsync(result.Manifest);
                // OnExit will start the silent install; it relaunches only if some caller passed
                // true to MarkUpdateForInstallOnExit.
                _installUpdateOnExit = true;
                _main?.NotifyUpdateReady(result.Manifest.Version.ToString());
            }
            catch (Exception ex)
            {
                LogCrash(new InvalidOperationException("Güncelleme akışı başarısız.", ex));
            }
        }

        private void OnLockRequested(object? sender, EventArgs e)
        {
            if (_lockInProgress) return;
            _lockInProgress = true;
            // Captured before the main window is closed, because afterwards its state can no
            // longer be read.
            var quiet = false;
            if (_main is { } current)
                quiet = current.WindowState == WindowState.Minimized || !current.IsActive;

            // Kilitlemeden önce son değişiklikleri senkronla gönder.
            _sync?.RunFinalPush(TimeSpan.FromSeconds(4));
            _sync?.Dispose();
            _sync = null;
            if (_main is not null)
            {
                // Detach Closed before closing; otherwise OnMainClosed would fire and shut the
                // whole app down instead of returning to the unlock screen.
                _main.LockRequested -= OnLockRequested;
                _main.Closed -= OnMainClosed;
                _main.PrepareForLock();
                _main.Close();
                _main = null;
            }
            // The vault is disposed only after the scheduler and main window, which both were
            // given it, are gone.
            _vault?.Dispose();
            _vault = null;
            // Reset before ShowUnlockScreen, which blocks in ShowDialog until the next unlock, so
            // later locks are not ignored.
            _lockInProgress = false;
            ShowUnlockScreen(quiet);
        }

        private void OnMainClosed(object? sender, EventArgs e)
        {
            // The vault stays open: OnExit pushes the last changes first and disposes it after.
            Shutdown();
        }

        /// <summary>
        /// True once the exit has begun, and when no App is current.
        /// </summary>
        public static bool IsShuttingDown => (Current as App)?._shuttingDown ?? true;

        protected override void OnExit(ExitEventArgs e)
        {
            // Set first, so status callbacks still queued on the dispatcher return without
            // touching the view model.
            _shuttingDown = true;
            // The exit push gets 6 seconds, compared with 4 seconds on lock.
            _sync?.RunFinalPush(TimeSpan.FromSeconds(6));
            _sync?.Dispose();
            if (_settingsLoaded)
                _settings.Save();
            _vault?.Dispose();
            // The installer starts only after sync, settings and vault have all been handled.
            if (_installUpdateOnExit)
                Updates.StartSilentInstall(_relaunchAfterInstall);
            base.OnExit(e);
        }

        private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash(e.Exception);
            Privalix.App.Services.Dialogs.Error(MainWindow,
                "Beklenmeyen bir hata oluştu:\n\n" + e.Exception.Message +
                "\n\nAyrıntılar şuraya yazıldı:\n" + CrashLogPath, "Privalix");
            // Marking the exception handled keeps the app running after the error dialog.
            e.Handled = true;
        }

        private static string CrashLogPath =>
            System.IO.Path.Combine(Privalix.Client.AppSettings.SettingsFolder, "hatalar.log");

        private static void LogCrash(Exception exception)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Privalix.Client.AppSettings.SettingsFolder);
                // Each entry is a timestamp header line, the exception's full text and a blank
                // line.
                System.IO.File.AppendAllText(CrashLogPath,
                    $"--- {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} ---{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            }
            catch
            {
                // Günlük yazılamıyorsa yapacak şey yok; uygulama yine de açılmalı.
            }
        }
    }
}
