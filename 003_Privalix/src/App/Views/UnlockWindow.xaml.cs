using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Privalix.App.Services;
using Privalix.Client;
using Privalix.Core.Data;
using Privalix.Core.Security;
using Privalix.Core.Vault;

namespace Privalix.App.Views;

/// <summary>
/// Welcome → PIN → recovery code. A person who already has a cloud account joins by code and then
/// sets a PIN for this machine; everyone else takes the local path: pick a folder, pick a PIN, get a
/// recovery code. ShowDialog gives true once <see cref="OpenedVault"/> is set.
/// </summary>
public partial class UnlockWindow : Window
{
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _lockoutTimer;
    private string? _chosenFolder;
    private byte[]? _cloudMasterKey;     // set by "Privalix Bulut hesabım var"
    private PrivalixVault? _created;     // set once the wizard creates a vault
    private bool _unlocking;             // guards against a second Enter while a key is derived
    private string _pendingRecoveryCode = "";

    /// <summary>The unlocked or newly created vault; the caller owns it.</summary>
    public PrivalixVault? OpenedVault { get; private set; }

    public UnlockWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();

        // The one-second tick updates the lockout countdown and re-enables the PIN box after it.
        _lockoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _lockoutTimer.Tick += (_, _) => RefreshLockoutState();

        Loaded += (_, _) =>
        {
            // A remembered folder means setup already ran, so the PIN panel opens directly.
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
    }

    private enum Panel { Pin, Start, CloudJoin, Setup, Recovery, ShowCode }

    private void Show(Panel panel)
    {
        PinPanel.Visibility = panel == Panel.Pin ? Visibility.Visible : Visibility.Collapsed;
        StartPanel.Visibility = panel == Panel.Start ? Visibility.Visible : Visibility.Collapsed;
        CloudJoinPanel.Visibility = panel == Panel.CloudJoin ? Visibility.Visible : Visibility.Collapsed;
        SetupPanel.Visibility = panel == Panel.Setup ? Visibility.Visible : Visibility.Collapsed;
        RecoveryPanel.Visibility = panel == Panel.Recovery ? Visibility.Visible : Visibility.Collapsed;
        ShowCodePanel.Visibility = panel == Panel.ShowCode ? Visibility.Visible : Visibility.Collapsed;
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

    private static void ShowError(TextBlock target, string message)
    {
        target.Text = message;
        target.Visibility = Visibility.Visible;
    }

    private static void HideError(TextBlock target) => target.Visibility = Visibility.Collapsed;

    /// <summary>Hands the vault to the caller and closes the dialog.</summary>
    private void Finish(PrivalixVault vault)
    {
        _lockoutTimer.Stop();
        OpenedVault = vault;
        DialogResult = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _lockoutTimer.Stop();
        // A vault the wizard created but never handed over is closed with the window.
        if (_created is not null && !ReferenceEquals(_created, OpenedVault))
        {
            _created.Dispose();
            _created = null;
        }
        base.OnClosing(e);
    }

    // --- PIN panel -----------------------------------------------------

    private void ShowPinPanel()
    {
        Show(Panel.Pin);
        PinBox.Clear();
        PinBox.Focus();
        RefreshLockoutState();
    }

    private void WarnIfVaultUnreachable()
    {
        try
        {
            // An unplugged drive or any other probing error counts as a missing vault.
            if (new PrivalixPaths(_settings.VaultFolder!).VaultExists) return;
        }
        catch
        {
            // fall through to the message below
        }
        ShowError(PinError, "Defter klasörü şu an görünmüyor. Sürücü bağlı mı?");
    }

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        HideError(PinError);
        if (e.Key == Key.Enter) Unlock_Click(sender, e);
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        // Enter during a key derivation or a lockout does nothing.
        if (_unlocking || RemainingLockout() > TimeSpan.Zero) return;

        var folder = _settings.VaultFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            StartWizard();
            return;
        }

        var pin = PinBox.Password;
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
            // Key derivation stays off the UI thread.
            result = await Task.Run(() => PrivalixVault.OpenWithPin(paths, pin));
        }
        finally
        {
            _unlocking = false;
            UnlockButton.IsEnabled = true;
        }
        HandleOpenResult(result, PinError, clearInput: () => PinBox.Clear());
    }

    private void HandleOpenResult(VaultOpenResult result, TextBlock errorTarget, Action clearInput)
    {
        switch (result.Status)
        {
            case VaultOpenStatus.Opened:
                // Only a success clears the failure counter, the recovery code's included.
                _settings.ResetFailedAttempts();
                _settings.RememberVault(_settings.VaultFolder!);
                _settings.Save();
                Finish(result.Vault!);
                break;

            case VaultOpenStatus.WrongPin:
                // Recorded first, so this attempt's count decides whether the lockout starts.
                _settings.RecordFailedAttempt();
                clearInput();
                ShowError(errorTarget, "Girdiğin bilgi yanlış.");
                RefreshLockoutState();
                break;

            // A missing vault is no failed attempt; only a wrong secret feeds the lockout.
            case VaultOpenStatus.NoVault:
                ShowError(errorTarget,
                    "Bu klasörde defter bulunamadı. Klasörü taşıdıysan \"Başka defter aç\" ile yeni yerini seç.");
                break;

            default:
                ShowError(errorTarget, result.Message ?? "Defter açılamadı.");
                break;
        }
    }

    // --- Lockout (both the PIN and the recovery code) --------------------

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
            // Rounded up, so the display never reads 0 while still locked.
            ShowError(PinError, $"Çok fazla hatalı deneme. {Math.Ceiling(remaining.TotalSeconds):0} saniye bekle.");
        }
        else if (PinError.Text.StartsWith("Çok fazla", StringComparison.Ordinal))
        {
            HideError(PinError);
        }
    }

    // --- Start (welcome) panel -------------------------------------------

    private void StartWizard_Click(object sender, RoutedEventArgs e) => StartWizard();

    private void StartWizard()
    {
        // A half-finished cloud join is forgotten, so a second pass never reuses its key.
        _cloudMasterKey = null;
        HideError(StartError);
        Show(Panel.Start);
    }

    private void StartLocal_Click(object sender, RoutedEventArgs e)
    {
        AdoptFolder(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Privalix", "Kasa"));
    }

    // --- "Privalix Bulut hesabım var" --------------------------------------

    private void JoinCloud_Click(object sender, RoutedEventArgs e)
    {
        CloudCodeBox.Text = "";
        HideError(CloudJoinError);
        Show(Panel.CloudJoin);
        CloudCodeBox.Focus();
    }

    private async void CloudJoinContinue_Click(object sender, RoutedEventArgs e)
    {
        HideError(CloudJoinError);
        CloudJoinButton.IsEnabled = false;
        try
        {
            var result = await CloudJoin.FetchMasterKeyAsync(CloudCodeBox.Text);
            if (result.MasterKey is null)
            {
                ShowError(CloudJoinError, result.Problem ?? "Bağlanılamadı.");
                return;
            }

            var folder = CloudJoin.LocalVaultFolder();
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                ShowError(CloudJoinError, $"Klasör oluşturulamadı: {ex.Message}");
                return;
            }

            // Kept only once both the fetch and the folder succeeded.
            _cloudMasterKey = result.MasterKey;
            _chosenFolder = folder;
            ShowSetup(cloud: true);
        }
        finally
        {
            CloudJoinButton.IsEnabled = true;
        }
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFolderDialog { Title = "Privalix defterinin klasörünü seç" };
        if (picker.ShowDialog(this) == true)
        {
            AdoptFolder(picker.FolderName);
        }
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
        bool sameVault = string.Equals(_settings.VaultFolder, Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase);
        // Saved at once, so the choice survives an unfinished setup.
        _settings.RememberVault(folder);
        _settings.Save();

        if (new PrivalixPaths(folder).VaultExists)
        {
            // Picking the same vault again keeps its failure count and any lockout.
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
        SetupHint.Text = cloud
            ? "Hesabın bulundu. Bu bilgisayar için bir PIN belirle; notların birazdan iner."
            : "Notların bu PIN ile şifrelenir. Privalix'i her açtığında sorulur.";
        NewPinBox.Clear();
        ConfirmPinBox.Clear();
        HideError(SetupError);
        CreateButton.IsEnabled = false;
        Show(Panel.Setup);
        NewPinBox.Focus();
    }

    private void SetupPin_Changed(object sender, RoutedEventArgs e)
    {
        HideError(SetupError);
        var pin = NewPinBox.Password;
        var confirm = ConfirmPinBox.Password;
        bool longEnough = pin.Length >= 6;
        bool matches = pin == confirm;

        // One message at a time: a mismatch, then the length, then the soft weak-PIN warning.
        if (confirm.Length > 0 && !matches)
        {
            ShowError(SetupError, "PIN'ler aynı değil.");
        }
        else if (pin.Length > 0 && !longEnough)
        {
            ShowError(SetupError, "PIN en az 6 karakter olmalı.");
        }
        else if (longEnough && VaultKeyManager.WeakPinWarning(pin) is { } warn)
        {
            ShowError(SetupError, warn);
        }
        CreateButton.IsEnabled = longEnough && matches;
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        if (_chosenFolder is null)
        {
            StartWizard();
            return;
        }

        var paths = new PrivalixPaths(_chosenFolder);
        // A vault that appeared meanwhile is opened rather than replaced.
        if (paths.VaultExists)
        {
            ShowPinPanel();
            return;
        }

        var pin = NewPinBox.Password;
        var masterKey = _cloudMasterKey;     // null unless "I already have an account"
        CreateButton.IsEnabled = false;
        try
        {
            var (result, recoveryCode) = await Task.Run(() =>
                (PrivalixVault.Create(paths, pin, out var code, existingMasterKey: masterKey), code));

            if (!result.Success)
            {
                ShowError(SetupError, result.Message ?? "Defter oluşturulamadı.");
                return;
            }

            _created = result.Vault;
            _pendingRecoveryCode = recoveryCode;
            _settings.RememberVault(_chosenFolder);
            _settings.ResetFailedAttempts();
            if (masterKey is not null) CloudJoin.TurnOn(_settings);
            _settings.Save();

            RecoveryCodeText.Text = recoveryCode;
            CodeSavedCheck.IsChecked = false;
            Show(Panel.ShowCode);
        }
        catch (Exception ex)
        {
            ShowError(SetupError, "Defter oluşturulamadı: " + ex.Message);
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    // --- Show code panel -------------------------------------------------

    private void CodeSaved_Changed(object sender, RoutedEventArgs e)
        => ContinueButton.IsEnabled = CodeSavedCheck.IsChecked == true;

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_pendingRecoveryCode);
        }
        catch (Exception ex)
        {
            Dialogs.Error(this, "Panoya kopyalanamadı: " + ex.Message);
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (_created is null) return;
        Finish(_created);
    }

    // --- Forgot PIN (recovery code) --------------------------------------

    private void ForgotPin_Click(object sender, RoutedEventArgs e)
    {
        RecoveryBox.Text = "";
        HideError(RecoveryError);
        Show(Panel.Recovery);
        RecoveryBox.Focus();
    }

    private async void UnlockWithRecovery_Click(object sender, RoutedEventArgs e)
    {
        if (_unlocking || RemainingLockout() > TimeSpan.Zero) return;
        var folder = _settings.VaultFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            StartWizard();
            return;
        }

        var code = RecoveryBox.Text;
        // A malformed code is refused before any key derivation and is no failed attempt.
        if (!RecoveryCode.LooksValid(code))
        {
            ShowError(RecoveryError, "Kurtarma kodu 20 karakter olmalı.");
            return;
        }

        var paths = new PrivalixPaths(folder);
        _unlocking = true;
        RecoveryButton.IsEnabled = false;
        VaultOpenResult result;
        try
        {
            result = await Task.Run(() => PrivalixVault.OpenWithRecoveryCode(paths, code));
        }
        finally
        {
            _unlocking = false;
            RecoveryButton.IsEnabled = true;
        }

        if (result.Success)
        {
            Dialogs.Info(this, "Kilit açıldı. Ayarlar ekranından yeni bir PIN belirlemeni öneririm.");
        }
        // Wrong codes count toward the same lockout as wrong PINs.
        HandleOpenResult(result, RecoveryError, clearInput: () => RecoveryBox.Text = "");
    }

    private void BackToPin_Click(object sender, RoutedEventArgs e) => ShowPinPanel();
}
