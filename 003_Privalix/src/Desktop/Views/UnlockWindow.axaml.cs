/*
 * Runs the window that either unlocks an existing vault or walks the user through creating one,
 * switching between six panels that share one content area. When the settings already name a vault
 * folder, opening the window shows the PIN panel and starts a one-second timer that keeps the
 * lockout display current; otherwise it starts the wizard. The wizard runs from welcome, through a
 * cloud code join or a folder choice, to PIN setup and then to the recovery code display. PIN and
 * recovery-code attempts share one failure count kept in the settings and both go through
 * HandleOpenResult, so either kind of failure feeds the same lockout.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Privalix.Client;
using Privalix.Core.Data;
using Privalix.Core.Security;
using Privalix.Core.Vault;

namespace Privalix.Desktop.Views;

/// <summary>
/// Welcome → PIN → recovery code. A user who already has a cloud account
/// joins by code and then sets a PIN for this machine; everyone else takes
/// the local path: pick a folder, pick a PIN, get a recovery code.
/// </summary>
public partial class UnlockWindow : Window
{
    /// <summary>
    /// Supplied by the caller and read or written by most handlers; it holds the vault folder plus
    /// the failure count and last failure time that the lockout is computed from.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Re-runs RefreshLockoutState every second so the countdown text and the disabled controls
    /// update without user input; it is stopped on a successful open, on Continue and when the
    /// window closes.
    /// </summary>
    private readonly DispatcherTimer _lockoutTimer;
    /// <summary>
    /// Target of vault creation, set by AdoptFolder or the cloud join; Create_Click sends the user
    /// back to the wizard if it is still null.
    /// </summary>
    private string? _chosenFolder;
    /// <summary>
    /// Passed to vault creation as the existing master key and cleared whenever the wizard
    /// restarts.
    /// </summary>
    private byte[]? _cloudMasterKey;     // set by "Privalix Bulut hesabım var"
    /// <summary>
    /// Held until the user confirms the recovery code was saved, then handed to Unlocked by
    /// Continue_Click.
    /// </summary>
    private PrivalixVault? _created;        // set once the wizard creates a vault
    private bool _unlocking;             // guards against double-Enter etc.
    /// <summary>
    /// Kept apart from the displayed text so Copy places exactly the code returned by creation on
    /// the clipboard; it stays empty until a vault is created.
    /// </summary>
    private string _pendingRecoveryCode = "";

    /// <summary>
    /// Raised with the opened or newly created vault; this window never closes itself, so reacting
    /// to the event is left to the subscriber.
    /// </summary>
    public event Action<PrivalixVault>? Unlocked;

    /// <summary>
    /// Uses a fresh AppSettings instance, so anything this window saves goes through that instance
    /// alone.
    /// </summary>
    public UnlockWindow() : this(new AppSettings()) { }

    public UnlockWindow(AppSettings settings)
    {
        _settings = settings;
        // Must run before anything below touches named controls such as PinBox or UnlockButton.
        InitializeComponent();

        _lockoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _lockoutTimer.Tick += (_, _) => RefreshLockoutState();

        Opened += (_, _) =>
        {
            // A non-blank saved folder means setup ran before, so the PIN panel is shown and the
            // lockout timer started; the reachability check only adds a warning and never blocks
            // the PIN box.
            if (!string.IsNullOrWhiteSpace(_settings.VaultFolder))
            {
                ShowPinPanel();
                _lockoutTimer.Start();
                WarnIfVaultUnreachable();
            }
            else
            {
                StartWizard();
            }
        };
        // Stops the timer so it no longer ticks into the controls of a closed window.
        Closed += (_, _) => _lockoutTimer.Stop();
    }

    /// <summary>
    /// Each value maps to one panel control; Show makes exactly that one visible.
    /// </summary>
    private enum Panel { Pin, Start, CloudJoin, Setup, Recovery, ShowCode }

    private void Show(Panel panel)
    {
        PinPanel.IsVisible = panel == Panel.Pin;
        StartPanel.IsVisible = panel == Panel.Start;
        CloudJoinPanel.IsVisible = panel == Panel.CloudJoin;
        SetupPanel.IsVisible = panel == Panel.Setup;
        RecoveryPanel.IsVisible = panel == Panel.Recovery;
        ShowCodePanel.IsVisible = panel == Panel.ShowCode;
        // Pin falls through to the default subtitle.
        SubtitleText.Text = panel switch
        {
            Panel.Start => "Kurulum",
            Panel.CloudJoin => "Privalix Bulut",
            Panel.Setup => "Kurulum — PIN",
            Panel.Recovery => "Kurtarma",
            Panel.ShowCode => "Kurulum tamamlandı",
            _ => "Kişisel not defteri",
        };
    }

    /// <summary>
    /// Showing and hiding only toggle visibility, so a hidden error keeps its old text until the
    /// next ShowError replaces it.
    /// </summary>
    private static void ShowError(TextBlock target, string message)
    {
        target.Text = message;
        target.IsVisible = true;
    }

    private static void HideError(TextBlock target) => target.IsVisible = false;

    // --- PIN panel -----------------------------------------------------

    private void ShowPinPanel()
    {
        Show(Panel.Pin);
        PinBox.Text = "";
        PinBox.Focus();
        // Refreshing right away means a lockout still running is shown at once, with the PIN box
        // and buttons disabled.
        RefreshLockoutState();
    }

    private void WarnIfVaultUnreachable()
    {
        // Any exception while building the paths or checking for the vault is treated like a
        // missing vault, so an unplugged drive produces a warning instead of an error.
        try
        {
            if (new PrivalixPaths(_settings.VaultFolder!).VaultExists) return;
        }
        catch
        {
            // fall through to the message below
        }
        ShowError(PinError, "Defter klasörü şu an görünmüyor. Sürücü bağlı mı?");
    }

    private void PinBox_KeyDown(object? sender, KeyEventArgs e)
    {
        HideError(PinError);
        // Enter goes through Unlock_Click, so the same in-progress and lockout guards apply as for
        // the button.
        if (e.Key == Key.Enter) Unlock_Click(sender, e);
    }

    private async void Unlock_Click(object? sender, RoutedEventArgs e)
    {
        // The _unlocking flag stops a second Enter from starting a parallel open while the first
        // is still awaited; the lockout check holds even if a control is still enabled.
        if (_unlocking || RemainingLockout() > TimeSpan.Zero) return;

        var folder = _settings.VaultFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            // With no saved folder there is nothing to unlock, so the user is sent back to setup.
            StartWizard();
            return;
        }

        var pin = PinBox.Text ?? "";
        if (pin.Length == 0)
        {
            ShowError(PinError, "PIN gir.");
            return;
        }

        _unlocking = true;
        UnlockButton.IsEnabled = false;
        VaultOpenResult result;
        try
        {
            var paths = new PrivalixPaths(folder);
            // Keep key derivation off the UI thread.
            result = await Task.Run(() => PrivalixVault.OpenWithPin(paths, pin));
        }
        finally
        {
            // The button is re-enabled before the result is handled; a wrong PIN that triggers a
            // lockout disables it again through RefreshLockoutState.
            _unlocking = false;
            UnlockButton.IsEnabled = true;
        }
        HandleOpenResult(result, PinError, clearInput: () => PinBox.Text = "");
    }

    /// <summary>
    /// Shared by the PIN and recovery paths; errorTarget and clearInput select which panel's
    /// message and input box are affected.
    /// </summary>
    private void HandleOpenResult(
        VaultOpenResult result,
        TextBlock errorTarget,
        Action clearInput)
    {
        switch (result.Status)
        {
            case VaultOpenStatus.Opened:
                // The failure count is cleared and the settings saved before Unlocked fires, so
                // the next launch starts unlocked from zero failures.
                _settings.ResetFailedAttempts();
                _settings.RememberVault(_settings.VaultFolder!);
                _settings.Save();
                _lockoutTimer.Stop();
                Unlocked?.Invoke(result.Vault!);
                break;

            case VaultOpenStatus.WrongPin:
                // The failure is recorded before the refresh so that a lockout triggered by this
                // very attempt takes effect at once.
                _settings.RecordFailedAttempt();
                clearInput();
                ShowError(errorTarget, "Girdiğin bilgi yanlış.");
                RefreshLockoutState();
                break;

            case VaultOpenStatus.NoVault:
                // A missing vault does not count as a failed attempt.
                ShowError(errorTarget,
                    "Bu klasörde defter bulunamadı. Klasörü taşıdıysan \"Başka defter aç\" ile yeni yerini seç.");
                break;

            default:
                // Any other status shows the result's own message, or a generic one when it has
                // none.
                ShowError(errorTarget, result.Message ?? "Defter açılamadı.");
                break;
        }
    }

    // --- Lockout (applies to both the PIN and the recovery-code box) ----

    private TimeSpan RemainingLockout() => LockoutPolicy.Remaining(
        _settings.FailedAttempts,
        _settings.LastFailureUtc ?? DateTimeOffset.MinValue,
        DateTimeOffset.UtcNow);

    private void RefreshLockoutState()
    {
        var remaining = RemainingLockout();
        bool locked = remaining > TimeSpan.Zero;
        UnlockButton.IsEnabled = !locked;
        PinBox.IsEnabled = !locked;
        RecoveryButton.IsEnabled = !locked;
        if (locked)
        {
            // Rounding up means, for example, 4.2 seconds left reads as 5, and the text never
            // shows 0 while the controls are still locked.
            ShowError(PinError, $"Çok fazla hatalı deneme. {Math.Ceiling(remaining.TotalSeconds):0} saniye bekle.");
        }
        else if (PinError.Text?.StartsWith("Çok fazla", StringComparison.Ordinal) == true)
        {
            // Only the lockout message is hidden once the lockout ends; a wrong-PIN or
            // unreachable-folder message stays visible.
            HideError(PinError);
        }
    }

    // --- Start (welcome) panel -------------------------------------------

    private void StartWizard_Click(object? sender, RoutedEventArgs e) => StartWizard();

    private void StartWizard()
    {
        // Coming back to Welcome clears any half-finished "I already have a
        // cloud account" state, so a second wizard pass doesn't silently
        // reuse the key of an account the user abandoned mid-setup.
        _cloudMasterKey = null;
        HideError(StartError);
        Show(Panel.Start);
    }

    private void StartLocal_Click(object? sender, RoutedEventArgs e)
    {
        // Uses the per-user local application data folder, asking the system to create it if
        // missing; AdoptFolder then creates the nested subfolders.
        AdoptFolder(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Privalix", "Kasa"));
    }

    // --- "Privalix Bulut hesabım var" --------------------------------------

    private void JoinCloud_Click(object? sender, RoutedEventArgs e)
    {
        CloudCodeBox.Text = "";
        HideError(CloudJoinError);
        Show(Panel.CloudJoin);
        CloudCodeBox.Focus();
    }

    private async void CloudJoinContinue_Click(object? sender, RoutedEventArgs e)
    {
        HideError(CloudJoinError);
        // The button stays disabled during the network fetch so a second click cannot start a
        // parallel fetch; finally re-enables it on every exit, early returns included.
        CloudJoinButton.IsEnabled = false;
        try
        {
            var result = await CloudJoin.FetchMasterKeyAsync(CloudCodeBox.Text ?? "");
            // A null key means the join failed; the returned problem text is shown, or a generic
            // one.
            if (result.MasterKey is null)
            {
                ShowError(CloudJoinError, result.Problem ?? "Bağlanılamadı.");
                return;
            }

            var folder = CloudJoin.LocalVaultFolder();
            try
            {
                // The folder is created before any state is set, so a failure leaves no cloud key
                // stored.
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                ShowError(CloudJoinError, $"Klasör oluşturulamadı: {ex.Message}");
                return;
            }

            // Key and folder are set together only after both steps succeeded.
            _cloudMasterKey = result.MasterKey;
            _chosenFolder = folder;
            ShowSetup(cloud: true);
        }
        finally
        {
            CloudJoinButton.IsEnabled = true;
        }
    }

    private async void ChooseFolder_Click(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Privalix defterinin klasörünü seç",
            AllowMultiple = false,
        });

        // A cancelled picker gives an empty list, and a non-local location gives a null path; in
        // both cases nothing happens.
        var folder = picked.FirstOrDefault()?.TryGetLocalPath();
        if (folder is not null) AdoptFolder(folder);
    }

    private void AdoptFolder(string folder)
    {
        HideError(StartError);
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            ShowError(StartError, "Klasör oluşturulamadı: " + ex.Message);
            return;
        }

        _chosenFolder = folder;
        // Computed before RememberVault writes the new folder, by comparing the stored folder with
        // the picked folder's full path.
        bool sameVault = _settings.VaultFolder == Path.GetFullPath(folder);
        _settings.RememberVault(folder);
        _settings.Save();

        if (new PrivalixPaths(folder).VaultExists)
        {
            // Opening an existing vault from a newly picked folder starts with a clean failure
            // count; picking the same vault again keeps its count and any lockout.
            if (!sameVault) _settings.ResetFailedAttempts();
            ShowPinPanel();
            _lockoutTimer.Start();
        }
        else
        {
            ShowSetup(cloud: false);
        }
    }

    // --- PIN setup panel -------------------------------------------------

    private void ShowSetup(bool cloud)
    {
        // The cloud flag only changes the hint; the PIN rules are the same on both paths.
        SetupHint.Text = cloud
            ? "Hesabın bulundu. Bu bilgisayar için bir PIN belirle; notların birazdan iner."
            : "Notların bu PIN ile şifrelenir. Privalix'i her açtığında sorulur.";
        // This minimum of 6 must match the length checks in SetupPin_Changed.
        PinRuleText.Text = $"PIN (en az {6} karakter)";
        NewPinBox.Text = "";
        ConfirmPinBox.Text = "";
        HideError(SetupError);
        CreateButton.IsEnabled = false;
        Show(Panel.Setup);
        NewPinBox.Focus();
    }

    /// <summary>
    /// Runs on each edit of either box and shows at most one message, in this order: mismatch, then
    /// too short, then weak. For example, PIN "12345" with confirmation "1234" shows the mismatch
    /// first.
    /// </summary>
    private void SetupPin_Changed(object? sender, TextChangedEventArgs e)
    {
        HideError(SetupError);

        var pin = NewPinBox.Text ?? "";
        var confirm = ConfirmPinBox.Text ?? "";
        bool longEnough = pin.Length >= 6;
        bool matches = pin == confirm;

        if (confirm.Length > 0 && !matches)
        {
            ShowError(SetupError, "PIN'ler aynı değil.");
        }
        else if (pin.Length > 0 && !longEnough)
        {
            ShowError(SetupError, $"PIN en az {6} karakter olmalı.");
        }
        else if (longEnough)
        {
            // Soft warning (never blocks) — only once the length rule is met, so
            // it isn't competing with the "too short" message.
            var warn = VaultKeyManager.WeakPinWarning(pin);
            if (warn != null) ShowError(SetupError, warn);
        }

        // Create is enabled only when the PIN has at least 6 characters and both boxes are equal;
        // a weak warning never affects it.
        CreateButton.IsEnabled = longEnough && matches;
    }

    private async void Create_Click(object? sender, RoutedEventArgs e)
    {
        if (_chosenFolder is null)
        {
            StartWizard();
            return;
        }

        var paths = new PrivalixPaths(_chosenFolder);
        // If a vault already exists in the folder, nothing is created and the user goes to the PIN
        // panel instead, so an existing vault is not overwritten.
        if (paths.VaultExists)
        {
            ShowPinPanel();
            return;
        }

        var pin = NewPinBox.Text ?? "";
        var masterKey = _cloudMasterKey;     // null unless "I already have an account"
        CreateButton.IsEnabled = false;
        try
        {
            // The out parameter cannot leave the lambda directly, so it is returned in a tuple
            // with the result, and the key work runs off the UI thread.
            var (result, recoveryCode) = await Task.Run(() =>
                (PrivalixVault.Create(paths, pin, out var code, existingMasterKey: masterKey), code));

            if (!result.Success)
            {
                ShowError(SetupError, result.Message ?? "Defter oluşturulamadı.");
                return;
            }

            // Settings are updated and saved only after creation succeeds; cloud sync is turned on
            // only on the cloud join path.
            _created = result.Vault;
            _pendingRecoveryCode = recoveryCode;
            _settings.RememberVault(_chosenFolder);
            _settings.ResetFailedAttempts();
            if (masterKey is not null) CloudJoin.TurnOn(_settings);
            _settings.Save();

            RecoveryCodeText.Text = recoveryCode;
            Show(Panel.ShowCode);
        }
        catch (Exception ex)
        {
            ShowError(SetupError, "Defter oluşturulamadı: " + ex.Message);
        }
        finally
        {
            // Runs after success too; by then the Setup panel is hidden.
            CreateButton.IsEnabled = true;
        }
    }

    // --- Show code panel -------------------------------------------------

    private void CodeSaved_Changed(object? sender, RoutedEventArgs e)
        => ContinueButton.IsEnabled = CodeSavedCheck.IsChecked == true;

    private async void CopyCode_Click(object? sender, RoutedEventArgs e)
    {
        // Clipboard can be null; the copy is then skipped silently, while failures of the copy
        // itself are shown in a dialog.
        if (Clipboard is null) return;
        try
        {
            await Clipboard.SetTextAsync(_pendingRecoveryCode);
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "Panoya kopyalanamadı: " + ex.Message);
        }
    }

    private void Continue_Click(object? sender, RoutedEventArgs e)
    {
        // Continue is enabled only after the saved-code box is ticked; the null check covers a
        // click with no created vault.
        if (_created is null) return;
        _lockoutTimer.Stop();
        Unlocked?.Invoke(_created);
    }

    // --- Forgot PIN (recovery code) --------------------------------------

    private void ForgotPin_Click(object? sender, RoutedEventArgs e)
    {
        // Each visit starts with an empty box and no old error.
        RecoveryBox.Text = "";
        HideError(RecoveryError);
        Show(Panel.Recovery);
        RecoveryBox.Focus();
    }

    private async void UnlockWithRecovery_Click(object? sender, RoutedEventArgs e)
    {
        // The lockout holds for recovery codes as well as PINs.
        if (RemainingLockout() > TimeSpan.Zero) return;
        var folder = _settings.VaultFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            StartWizard();
            return;
        }

        var code = RecoveryBox.Text ?? "";
        // The format check runs before the vault is opened, so a badly formed code neither costs
        // an open nor counts as a failure.
        if (!RecoveryCode.LooksValid(code))
        {
            ShowError(RecoveryError, "Kurtarma kodu 20 karakter olmalı.");
            return;
        }

        var paths = new PrivalixPaths(folder);
        var result = await Task.Run(() => PrivalixVault.OpenWithRecoveryCode(paths, code));

        if (result.Success)
        {
            // The dialog is awaited, so Unlocked fires only after the user dismisses it.
            await Dialogs.InfoAsync(this,
                "Kilit açıldı. Ayarlar ekranından yeni bir PIN belirlemeni öneririm.");
        }
        // A wrong code records a failure just like a wrong PIN; the lockout message itself appears
        // on the PIN panel's error line.
        HandleOpenResult(result, RecoveryError, clearInput: () => RecoveryBox.Text = "");
    }

    /// <summary>
    /// Returning re-runs ShowPinPanel, which clears the PIN box and refreshes the lockout state.
    /// </summary>
    private void BackToPin_Click(object? sender, RoutedEventArgs e) => ShowPinPanel();
}
