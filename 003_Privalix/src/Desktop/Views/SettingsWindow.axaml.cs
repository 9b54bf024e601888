using Avalonia.Controls;
using Avalonia.Interactivity;
using Privalix.Client;
using Privalix.Core.Data;
using Privalix.Core.Model;
using Privalix.Core.Security;
using Privalix.Core.Sync;
using Privalix.Core.Update;
using Privalix.Core.Vault;
using Privalix.Desktop.Services;

namespace Privalix.Desktop.Views;

/// <summary>Settings: theme, editor, security, backups. Theme and font preview instantly.</summary>
public partial class SettingsWindow : Window
{
    private const string CloudPurchaseUrl = "https://privalix.valtario.ee/bulut";
    private const string PolarPortalUrl = "https://polar.sh/valtario-ou/portal";
    private readonly PrivalixVault _vault;

    /// <summary>
    /// Guards every handler that saves. The constructor below sets the theme box, slider and
    /// auto-lock box, and those setters raise change events. Without this flag, opening the window
    /// would write the settings back and save them. The flag becomes true only as the constructor's
    /// last step.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// The initializer gives the parameterless constructor a non-null settings object. The main
    /// constructor replaces it with the shared instance, so saves go to the object the rest of the
    /// app holds.
    /// </summary>
    private readonly AppSettings _settings = new();

    /// <summary>Design-time/parameterless; not used in production.</summary>
    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>Builds Settings with the live vault and shared settings.</summary>
    public SettingsWindow(PrivalixVault vault, AppSettings settings)
    {
        _vault = vault;
        _settings = settings;

        InitializeComponent();

        // The index is cast straight from AppTheme. The combo box items must stay in the enum's
        // order, because Theme_Changed casts the index back the same way.
        ThemeBox.SelectedIndex = (int)settings.Theme;
        FontSlider.Value = settings.EditorFontSize;

        // Live preview: every change applies instantly to app (theme, font).
        FontSlider.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every slider property, so only Value is handled. Each
            // value change saves immediately.
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && _loaded)
            {
                _settings.EditorFontSize = FontSlider.Value;
                _settings.Save();
            }
        };

        // Each Tag is compared as a string with AutoLockMinutes. If no item matches, the second
        // item is selected, so the box must hold at least two items. AutoLock_Changed parses the
        // same Tag with int.Parse, so every Tag has to be an integer string.
        AutoLockBox.SelectedItem = AutoLockBox.Items.OfType<ComboBoxItem>()
                                                    .FirstOrDefault(i => (string?)i.Tag == settings.AutoLockMinutes.ToString())
                                   ?? AutoLockBox.Items[1];

        AutoBackupCheck.IsChecked = settings.AutoBackupOnStart;
        AutoBackupCheck.IsCheckedChanged += (_, _) =>
        {
            _settings.AutoBackupOnStart = AutoBackupCheck.IsChecked == true;
            _settings.Save();
        };

        AutoUpdateCheck.IsChecked = settings.AutoUpdate;
        AutoUpdateCheck.IsCheckedChanged += (_, _) =>
        {
            _settings.AutoUpdate = AutoUpdateCheck.IsChecked == true;
            _settings.Save();
        };

        Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        AboutText.Text = $"Privalix {version?.ToString(3)} · © Valtario OÜ · privalix.valtario.ee";

        // RefreshStatistics catches its own errors, so unreadable statistics cannot stop the
        // window from opening.
        RefreshStatistics();
        InitialiseSyncSection();

        // Set last, so the initial assignments above do not count as user changes.
        _loaded = true;
    }

    /// <summary>
    /// A direct client to Privalix Bulut at the settings' address, authenticated with the token derived
    /// from the master key.
    /// </summary>
    private SyncClient CloudClient() =>
        new(_settings.SyncServerUrl, SyncProtocol.AuthToken(_vault.Keys.MasterKey));

    /// <summary>
    /// Privalix Bulut's own section: whether this computer is switched on for it, the last sync and,
    /// when on, the plan.
    /// </summary>
    private void InitialiseSyncSection()
    {
        bool on = _settings.CloudActive;
        CloudOffPanel.IsVisible = !on;
        CloudOnPanel.IsVisible = on;
        SyncStatusText.Text = _settings.LastSyncUtc is { } last
            ? $"Son eşitleme: {last.ToLocalTime():d MMMM HH:mm}"
            : "Henüz eşitlenmedi.";
        if (on)
        {
            // Not awaited, so the window opens without waiting for the network. The plan text is
            // filled in when the reply arrives.
            _ = LoadAccountAsync();
        }
    }

    /// <summary>
    /// The plan and what it means. When the cloud no longer accepts changes, says so and when the
    /// cloud copy will be deleted.
    /// </summary>
    private async Task LoadAccountAsync()
    {
        using SyncClient client = CloudClient();
        SyncClient.AccountInfo? info = await client.GetAccountAsync();
        // Null means the account could not be read. The plan text says so and the manage button
        // keeps its current visibility.
        if (info is null)
        {
            CloudPlanText.Text = "Abonelik bilgisi şu an alınamadı.";
            return;
        }

        // The "owner" plan has no end date. Other plans show EntitledUntil when the server sends
        // one.
        CloudPlanText.Text = info.Plan == "owner"
            ? "Süresiz hesap"
            : info.EntitledUntil is { } until
                ? $"Abonelik {until.ToLocalTime():d MMMM yyyy} tarihine kadar"
                : "Abonelik etkin";
        // When writing is no longer allowed, this replaces the plan text set above with the
        // read-only notice and, if known, the deletion date.
        if (!info.CanWrite)
        {
            CloudStatusText.Text = "Privalix Bulut aboneliğin sona erdi";
            CloudPlanText.Text = "Notların bu bilgisayarda güvende; değişiklikler artık eşitlenmiyor."
                                 + (info.DeletesAt is { } at ? $" Buluttaki kopya {at.ToLocalTime():d MMMM yyyy} tarihinde silinecek." : "");
        }

        // Shown only when a licence key is stored in settings.
        ManageSubscriptionButton.IsVisible = !string.IsNullOrWhiteSpace(_settings.CloudLicenseKey);
    }

    /// <summary>Opens the sales page where Privalix Bulut is bought.</summary>
    private void TryCloud_Click(object sender, RoutedEventArgs e) =>
        AvaloniaShell.OpenUrl(CloudPurchaseUrl);

    /// <summary>
    /// Opens the Polar customer portal, where the subscriber manages the plan, payment method,
    /// invoices and cancelling.
    /// </summary>
    private void ManageSubscription_Click(object sender, RoutedEventArgs e) =>
        AvaloniaShell.OpenUrl(PolarPortalUrl);

    /// <summary>
    /// Switches the cloud off for THIS computer after a warning: the notes stay here, the cloud
    /// copy, the other devices and the subscription are untouched, and sync is restarted so it
    /// stops at once.
    /// </summary>
    private async void TurnCloudOff_Click(object sender, RoutedEventArgs e)
    {
        bool confirm = await Dialogs.ConfirmAsync(this,
            "Bu bilgisayar artık eşitlenmeyecek. Notların burada kalır; buluttaki kopya ve öbür cihazların etkilenmez, aboneliğin de sürer. İstediğin zaman yeniden açabilirsin.\n\nKapatılsın mı?",
            "Eşitlemeyi kapat");
        if (!confirm)
        {
            return;
        }

        // Only SyncEnabled changes and nothing is sent to the server. The licence key stays in
        // settings, and the cloud account is left as it is.
        _settings.SyncEnabled = false;
        _settings.Save();
        InitialiseSyncSection();

        // Restart sync so the change takes effect without a relaunch.
        ((global::Avalonia.Application.Current as App))?.RestartSync();
    }

    /// <summary>Shows a handoff QR for a phone; the sealed master key waits in the cloud's pairing box.</summary>
    private async void PairPhone_Click(object sender, RoutedEventArgs e)
    {
        string handoffQr;
        try
        {
            using SyncClient client = CloudClient();
            // The sealed key is uploaded before the QR text is made. If the upload throws, no QR
            // is shown, so a QR that is shown always has a box waiting behind it.
            var handoff = PairingHandoff.New(_settings.SyncServerUrl);
            await client.PutPairingBoxAsync(handoff.Slot, handoff.SealMasterKey(_vault.Keys.MasterKey));
            handoffQr = handoff.ToQrText();
        }
        catch (Exception ex)
        {
            SyncStatusText.Text = "Eşleştirme kodu hazırlanamadı: " + ex.Message;
            return;
        }

        await new PairingWindow(handoffQr).ShowDialog(this);
    }

    /// <summary>
    /// The licence door: enter the key and the cloud works straight away, no address and no QR.
    /// If the licence is already bound to another account, offers to join it or move the
    /// subscription here.
    /// </summary>
    private async void CloudLicense_Click(object sender, RoutedEventArgs e)
    {
        string? entered = await Dialogs.AskTextAsync(this, "Privalix Bulut",
            "Lisans anahtarını yapıştır (PRIVALIX- ile başlar). Anahtar, satın aldıktan sonra Polar müşteri portalında görünür: polar.sh/valtario-ou/portal → ödemede kullandığın e-postayla gir → Privalix Bulut.");
        string? key = entered;
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // The check above rejects blank input; the trimmed key is the one sent and stored.
        key = key.Trim();
        SyncClient.AccountOutcome? outcome = await OpenCloudAccountAsync(key, transfer: false);

        // A transfer request goes out only after an explicit No and the danger confirmation. Yes
        // hands over to the join flow, and dismissing the choice aborts.
        if (outcome == SyncClient.AccountOutcome.AlreadyInUse)
        {
            var choice = await Dialogs.ChooseAsync(this,
                "Bu lisans daha önce açılmış bir Privalix Bulut hesabına bağlı.\n\nO hesabın bulut kurtarma kodu sende mi?\n\n· Evet: kodla o hesaba bağlan (notların oradan gelir).\n· Hayır: kodu kaybettim, aboneliği bu bilgisayardaki yeni hesaba taşı.",
                "Lisans başka hesapta");
            if (choice == ChoiceAnswer.Yes)
            {
                JoinCloud_Click(sender, e);
                return;
            }
            if (choice != ChoiceAnswer.No)
            {
                return;
            }
            if (!await Dialogs.ConfirmDangerAsync(this,
                    "Abonelik bu bilgisayara taşınsın mı?\n\n· Eski hesaptaki notlara artık ulaşılamaz: kod olmadan o hesabı biz de açamayız.\n· Eski hesaba bağlı başka bir cihazın varsa o cihaz eşitlemeyi durdurur; üzerindeki notlar silinmez.\n· Eski hesap sunucudan 30 gün sonra silinir.\n· Bir abonelik 7 günde en fazla bir kez taşınabilir.",
                    "Aboneliği taşı"))
            {
                return;
            }
            outcome = await OpenCloudAccountAsync(key, transfer: true);
        }

        // Created, AlreadyOpen and Transferred are the successful outcomes. Null means
        // OpenCloudAccountAsync has already shown the connection error, so this path returns
        // silently.
        if (outcome is not (SyncClient.AccountOutcome.Created or SyncClient.AccountOutcome.AlreadyOpen or SyncClient.AccountOutcome.Transferred))
        {
            if (outcome is null)
            {
                return;
            }
            string why = outcome switch
            {
                SyncClient.AccountOutcome.AlreadyInUse => "Bu lisans başka bir Privalix hesabında kullanılıyor.",
                SyncClient.AccountOutcome.NotActive => "Bu lisansın süresi dolmuş.",
                SyncClient.AccountOutcome.TransferCooldown => "Bu abonelik son 7 gün içinde zaten taşınmış. Bir süre sonra yeniden dene ya da info@valtario.ee'ye yaz.",
                _ => "Lisans doğrulanamadı. Anahtarı kontrol et.",
            };
            await Dialogs.ErrorAsync(this, why, "Privalix");
            return;
        }

        _settings.SyncEnabled = true;
        _settings.CloudLicenseKey = key;
        // Marks the entitlement as just checked.
        _settings.LastEntitlementRefreshUtc = DateTimeOffset.UtcNow; // fresh: no immediate second sign-in
        _settings.Save();
        InitialiseSyncSection();
        ((global::Avalonia.Application.Current as App))?.RestartSync(); // start pushing now, no relaunch

        await Dialogs.InfoAsync(this,
            "Privalix Bulut hazır, notların gönderiliyor.\n\nŞimdi bulut kurtarma kodunu oluşturacağız: yeni bir telefona ya da bilgisayara geçerken bu kod gerekir.",
            "Privalix");
        // askFirst is false because the user has just opened the cloud, so the code is made
        // without a second confirmation.
        await CreateCloudRecoveryCodeAsync(askFirst: false);
    }

    /// <summary>
    /// Opens the cloud account with the licence key as proof. On a connection error it shows the
    /// error and returns null.
    /// </summary>
    private async Task<SyncClient.AccountOutcome?> OpenCloudAccountAsync(string licenseKey, bool transfer)
    {
        try
        {
            // No token: the account is created with only the hash of the auth token, never the master key.
            using var client = new SyncClient(_settings.SyncServerUrl, "");
            return await client.CreateAccountAsync(SyncProtocol.AuthTokenHash(_vault.Keys.MasterKey), "polar", licenseKey, transfer);
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "Privalix Bulut'a bağlanılamadı: " + ex.Message, "Privalix");
            return null;
        }
    }

    /// <summary>
    /// Joins an account that already exists, with its cloud recovery code. The same master key
    /// turns the cloud back on; a different one makes a new notebook and copies the notes into it.
    /// </summary>
    private async void JoinCloud_Click(object sender, RoutedEventArgs e)
    {
        string? code = await Dialogs.AskTextAsync(this, "Privalix Bulut hesabım var",
            "Bulut kurtarma kodunu gir. Kodu, Privalix Bulut'u açtığın cihazda Ayarlar → Privalix Bulut → Bulut kurtarma kodu ile oluşturabilirsin.");
        if (code is null)
        {
            return;
        }

        CloudJoin.Result joined = await CloudJoin.FetchMasterKeyAsync(code);
        byte[]? masterKey = joined.MasterKey;
        // The result carries either the master key or a Problem text.
        if (masterKey is null)
        {
            await Dialogs.ErrorAsync(this, joined.Problem ?? "Bağlanılamadı.", "Privalix");
            return;
        }

        // IDENTICAL master key: this is the same notebook, turned back on. No password, nothing
        // erased, nothing copied.
        if (System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                masterKey, _vault.Keys.MasterKey))
        {
            CloudJoin.TurnOn(_settings);
            _settings.Save();
            InitialiseSyncSection();
            ((global::Avalonia.Application.Current as App))?.RestartSync();
            await Dialogs.InfoAsync(this, "Privalix Bulut yeniden açıldı.", "Privalix");
            return;
        }

        // A DIFFERENT master key: a new notebook is made and the notes are copied into it.
        int count = _vault.Notes.CountIn(NoteScope.Active) + _vault.Notes.CountIn(NoteScope.Archived);
        if (!await Dialogs.ConfirmAsync(this,
                $"Hesabın bulundu. Bu bilgisayardaki {count} not hesabına aktarılacak ve öbür cihazlarındaki notlarla birleşecek.\n\n" +
                "· Bu bilgisayar için yeni bir kurtarma kodu verilecek.\n" +
                "· Şimdiki defter silinmez; yedek olarak olduğu yerde kalır.\n" +
                "· Bitince kilit ekranı açılır, aynı PIN'le girersin.\n\nDevam edilsin mi?",
                "Privalix Bulut hesabına bağlan"))
        {
            return;
        }

        // The CURRENT password, because the new notebook is protected by the SAME one.
        string? pin = await Dialogs.AskSecretAsync(this, "PIN",
            "Devam etmek için PIN'ini gir. Yeni defterde de aynı PIN geçerli olacak.");
        if (pin is null)
        {
            return;
        }
        // The PIN is checked against the current key file before anything is created, because the
        // new vault is protected with the same PIN.
        if (!VaultKeyManager.UnlockWithPin(_vault.KeyFile, pin).Success)
        {
            await Dialogs.ErrorAsync(this, "PIN yanlış.", "Privalix");
            return;
        }

        string localVaultFolder = CloudJoin.LocalVaultFolder();
        string recoveryCode;
        VaultImport.ImportResult imported;
        try
        {
            (recoveryCode, imported) = await Task.Run(() =>
            {
                Directory.CreateDirectory(localVaultFolder);
                // The new vault is built on the master key fetched from the cloud, so its data
                // matches the account. createdCode is that vault's own local recovery code.
                VaultOpenResult created = PrivalixVault.Create(new PrivalixPaths(localVaultFolder), pin, out string createdCode, masterKey);
                if (!created.Success)
                {
                    throw new InvalidOperationException(created.Message ?? "Yeni defter kurulamadı.");
                }

                using PrivalixVault target = created.Vault;
                return (createdCode, VaultImport.CopyNotes(_vault, target));
            });
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "Hesaba bağlanılamadı: " + ex.Message + "\n\nŞimdiki defterin olduğu gibi duruyor.", "Privalix");
            return;
        }

        // From here on the new one is the notebook used at startup and after every restart.
        _settings.RememberVault(localVaultFolder);
        CloudJoin.TurnOn(_settings);
        _settings.Save();

        await new RecoveryCodeWindow(recoveryCode,
            "Yeni kurtarma kodunu sakla",
            "Bu bilgisayardaki defterin PIN'ini unutursan bu kod gerekir (eski kod yalnızca eski defteri açar). Parola yöneticine kaydet. Bu ekran bir daha gösterilmeyecek.")
            .ShowDialog(this);

        await Dialogs.InfoAsync(this,
            $"{imported.Notes} not hesabına aktarıldı" +
            (imported.MissingAttachments > 0 ? $" ({imported.MissingAttachments} ekin içeriği bu bilgisayarda yoktu)" : "") +
            ".\n\nŞimdi kilit ekranı açılacak; PIN'inle gir, notların öbür cihazlarınla eşitlenir.", "Privalix");
        // The window closes before the relock, and the message above tells the user the lock
        // screen follows.
        Close();
        (global::Avalonia.Application.Current as App)?.Relock();
    }

    /// <summary>Makes a cloud recovery code for an account that already exists.</summary>
    private async void CloudRecoveryCode_Click(object sender, RoutedEventArgs e) =>
        await CreateCloudRecoveryCodeAsync(askFirst: true);

    /// <summary>
    /// Makes a new cloud recovery code and stores the master key wrapped with it in the cloud.
    /// Used by the button and right after the cloud has been opened.
    /// </summary>
    private async Task CreateCloudRecoveryCodeAsync(bool askFirst)
    {
        if (askFirst && !await Dialogs.ConfirmAsync(this,
                "Yeni bir bulut kurtarma kodu üretilecek; öncekinin yerine geçer. Bu kodla, bilgisayar olmadan yeni bir telefonu hesabına ekleyebilirsin. Devam edilsin mi?",
                "Onay"))
        {
            return;
        }

        try
        {
            using SyncClient client = CloudClient();
            // The code is generated here. This call sends only a lookup derived from it and the
            // master key wrapped with it. The code is shown only after the upload succeeds.
            string code = RecoveryCode.Generate();
            await client.PutRecoveryEnvelopeAsync(
                CloudRecovery.Lookup(code),
                CloudRecovery.Wrap(_vault.Keys.MasterKey, code));
            await new RecoveryCodeWindow(code,
                    "Bulut kurtarma kodunu sakla",
                    "Yeni bir telefonda ya da bilgisayarda \"Privalix Bulut hesabım var\" dediğinde bu kod istenir. Koda sahip olan notlarını açabilir: parola yöneticine kaydet. Bu ekran bir daha gösterilmeyecek.")
                .ShowDialog(this);
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "Bulut kurtarma kodu oluşturulamadı: " + ex.Message, "Privalix");
        }
    }

    /// <summary>Eşli cihazlar: hesabını kullanan bilgisayar ve telefonlar; kullanmadığını kaldırıp yer aç.</summary>
    private async void Devices_Click(object sender, RoutedEventArgs e) =>
        await new DevicesWindow(CloudClient).ShowDialog(this);

    /// <summary>Settles with the cloud now, a push of this computer's changes and a pull of what the others sent.</summary>
    private async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so a second pass cannot start while one runs. The finally block restores the
        // button on every path.
        SyncNowButton.IsEnabled = false;
        SyncNowButton.Content = "Eşitleniyor…";
        try
        {
            using SyncClient client = CloudClient();
            var transportclass = client;
            var agent = new SyncAgent(_vault, transportclass, _settings.SyncServerUrl);
            SyncReport report = await agent.SynchroniseAsync();
            SyncStatusText.Text = report.Summary;
            // A failed pass reports through Message and keeps the previous time.
            if (report.Message == null) _settings.LastSyncUtc = DateTimeOffset.UtcNow;
            _settings.Save();
            RefreshStatistics();
        }
        catch (Exception ex)
        {
            // At the device limit, point to where a device can be removed.
            SyncStatusText.Text = SyncClient.IsDeviceLimit(ex)
                ? "Eşitlenmedi: Privalix Bulut hesabın 5 cihazda kullanılıyor. Ayarlar → Privalix Bulut → Cihazlar'dan kullanmadığın birini kaldır."
                : "Eşitleme başarısız: " + ex.Message;
        }
        finally
        {
            SyncNowButton.IsEnabled = true;
            SyncNowButton.Content = "Şimdi eşitle";
        }
    }

    private void Theme_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected. The guard keeps -1 from being cast into
        // AppTheme.
        if (!_loaded || ThemeBox.SelectedIndex < 0)
        {
            return;
        }
        _settings.Theme = (AppTheme)ThemeBox.SelectedIndex;
        // Applied before saving so the preview changes at once.
        App.ApplyTheme(_settings.Theme);
        _settings.Save();
    }

    private void AutoLock_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || AutoLockBox.SelectedItem is not ComboBoxItem item || item.Tag is not string minutes)
        {
            return;
        }
        // int.Parse throws on a non-numeric Tag; the guard above only ensures the Tag is a string.
        _settings.AutoLockMinutes = int.Parse(minutes);
        _settings.Save();
    }

    private async void ChangePin_Click(object sender, RoutedEventArgs e)
    {
        string? current = await Dialogs.AskSecretAsync(this, "PIN'i değiştir", "Mevcut PIN:");
        if (current is null)
        {
            return;
        }
        // Only the current PIN is verified here; ChangePin itself receives just the new one.
        if (!VaultKeyManager.UnlockWithPin(_vault.KeyFile, current).Success)
        {
            await Dialogs.ErrorAsync(this, "Mevcut PIN yanlış.", "Privalix");
            return;
        }

        string? fresh = await Dialogs.AskSecretAsync(this, "PIN'i değiştir", $"Yeni PIN (en az {6} karakter):");
        if (fresh is null)
        {
            return;
        }
        // The 6-character minimum is enforced here, and the same number appears in the prompts.
        if (fresh.Length < 6)
        {
            await Dialogs.ErrorAsync(this, $"PIN en az {6} karakter olmalı.", "Privalix");
            return;
        }

        string? repeat = await Dialogs.AskSecretAsync(this, "PIN'i değiştir", "Yeni PIN'i tekrar gir:");
        if (repeat != fresh)
        {
            await Dialogs.ErrorAsync(this, "Yeni PIN'ler aynı değil.", "Privalix");
            return;
        }

        try
        {
            _vault.ChangePin(fresh);
            await Dialogs.InfoAsync(this, "PIN değiştirildi.", "Privalix");
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "PIN değiştirilemedi: " + ex.Message, "Privalix");
        }
    }

    private async void NewRecoveryCode_Click(object sender, RoutedEventArgs e)
    {
        if (!await Dialogs.ConfirmAsync(this, "Yeni bir kurtarma kodu üretilecek ve eski kod geçersiz olacak. Devam edilsin mi?", "Onay"))
        {
            return;
        }
        // This is the local vault's recovery code, separate from the cloud recovery code made
        // above.
        string newCode = _vault.RegenerateRecoveryCode();
        await new RecoveryCodeWindow(newCode).ShowDialog(this);
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "Denetleniyor…";
        try
        {
            UpdateCheckResult result = await MacUpdates.CheckAsync();
            // The check time is saved whatever state comes back. An exception skips the save and
            // the error surfaces from this handler.
            _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            _settings.Save();

            if (result.HasUpdate && result.Manifest is { } manifest)
            {
                UpdateStatusText.Text = $"Privalix {manifest.Version} yayında.";
                if (await Dialogs.ConfirmAsync(this, $"Privalix {manifest.Version} indirilsin mi? İnen dosyayı açıp Privalix'i Uygulamalar klasörüne sürükle.", "Güncelleme"))
                {
                    // Only the download page opens; installing is left to the user, as the prompt
                    // says.
                    AvaloniaShell.OpenUrl(MacUpdates.DownloadUrlFor(manifest));
                }
            }
            else
            {
                // Neither an update nor UpToDate means the check failed, and the result's Message
                // explains why.
                UpdateStatusText.Text = result.State == UpdateState.UpToDate
                    ? $"Güncel (sürüm {MacUpdates.CurrentVersion.ToString(3)})."
                    : $"Denetlenemedi: {result.Message}";
            }
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private void RefreshStatistics()
    {
        try
        {
            PrivalixVault.VaultStatistics statistics = _vault.GetStatistics();
            StatsText.Text = $"{statistics.ActiveNotes} not · {statistics.Notebooks} defter · {statistics.Attachments} ek" +
                             (statistics.LastBackupAt is { } last ? $"\nSon yedek: {last.ToLocalTime():d MMMM HH:mm}" : "\nHenüz yedek yok.");
        }
        catch (Exception ex)
        {
            StatsText.Text = "İstatistik okunamadı: " + ex.Message;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) =>
        AvaloniaShell.Reveal(_vault.Paths.Root);

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder before revealing it, so it can be opened before the first backup
        // exists. It has no effect when the folder already exists.
        Directory.CreateDirectory(_vault.Paths.BackupsFolder);
        AvaloniaShell.Reveal(_vault.Paths.BackupsFolder);
    }

    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Runs off the UI thread. Statistics are refreshed only after success, so the
            // last-backup time shown stays accurate.
            await Task.Run(() => _vault.Backups.CreateRotatingBackup(10));
            await Dialogs.InfoAsync(this, "Yedek alındı. \"Yedekler klasörünü aç\" ile görebilirsin.", "Privalix");
            RefreshStatistics();
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "Yedek alınamadı: " + ex.Message, "Privalix");
        }
    }
}
