/*
 * Shows and edits the app's preferences and runs maintenance and cloud actions against one open
 * vault and one shared settings object, both passed in by the caller. When the window loads,
 * OnLoaded copies the settings into the controls and then builds the cloud and update sections.
 * Theme and auto-update changes are saved at once; the combo boxes, check boxes and font size are
 * written back and saved in OnClosed. Each cloud action builds a short-lived sync client from the
 * server address in settings and a token derived from the vault's master key. Actions that change
 * which vault folder is in use (joining an account, moving the vault, restoring a backup) record
 * the new folder in settings and shut the application down, so the next start opens it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Privalix.App.Services;
using Privalix.Client;
using Privalix.Core.Attachments;
using Privalix.Core.Export;
using Privalix.Core.Security;
using Privalix.Core.Sync;
using Privalix.Core.Text;
using Privalix.Core.Update;
using Privalix.Core.Vault;
using Microsoft.Win32;

namespace Privalix.App.Views;

/// <summary>Preferences: theme, font, auto-lock, refresh, and maintenance actions.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The open vault. Its master key backs every cloud token, recovery envelope and pairing box
    /// built here, and its paths decide where backups and restores go.
    /// </summary>
    private readonly PrivalixVault _vault;
    /// <summary>
    /// Shared settings object, changed in place. Nothing is persisted until Save is called, which
    /// each handler does after it changes a value.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Stays false until OnLoaded has filled every control. Theme_Changed checks it so the initial
    /// SelectedIndex assignment does not re-apply and re-save the theme.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Controls are filled in OnLoaded rather than here so that the XAML tree is fully built and
    /// Loaded has fired first.
    /// </summary>
    public SettingsWindow(PrivalixVault vault, AppSettings settings)
    {
        _vault = vault;
        _settings = settings;
        InitializeComponent();

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Setting each control from settings before its change handler is attached, and setting
    /// _loaded last, keeps this initial fill from writing anything back to settings.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The enum value is used directly as the item index, so the order of ThemeBox items must
        // match the AppTheme values.
        ThemeBox.SelectedIndex = (int)_settings.Theme;
        FontSlider.Value = _settings.EditorFontSize;
        FontSizeText.Text = $"{_settings.EditorFontSize:0} punto";
        // The slider updates the in-memory setting and its label live but does not save; OnClosed
        // saves the final value.
        FontSlider.ValueChanged += (_, args) =>
        {
            _settings.EditorFontSize = args.NewValue;
            FontSizeText.Text = $"{args.NewValue:0} punto";
        };

        // A stored value that matches no item's tag falls back to the first item (see
        // SelectByTag).
        SelectByTag(AutoLockBox, _settings.AutoLockMinutes);
        SelectByTag(RefreshBox, _settings.RefreshSeconds);
        SelectByTag(TrashBox, _settings.TrashRetentionDays);
        LockOnMinimizeCheck.IsChecked = _settings.LockOnMinimize;
        AutoBackupCheck.IsChecked = _settings.AutoBackupOnStart;

        AboutText.Text = "© Vendor Ltd · privalix.vendor.example";
        RefreshStatistics();
        InitialiseSyncSection();
        InitialiseUpdateSection();
        _loaded = true;
    }

    #region Privalix Bulut

    /// <summary>The one place to buy a subscription.</summary>
    public const string CloudPurchaseUrl = "https://privalix.vendor.example/bulut";

    /// <summary>Polar's own pages for changing or cancelling: the email-based customer portal.
    /// The app builds no billing UI of its own.</summary>
    private const string PolarPortalUrl = "https://polar.sh/vendor-org/portal";

    /// <summary>
    /// Each call builds a new client for the settings' cloud address, authenticated with a token
    /// derived from the master key; callers own and dispose it.
    /// </summary>
    private SyncClient CloudClient() => new(_settings.SyncServerUrl, SyncProtocol.AuthToken(_vault.Keys.MasterKey));

    /// <summary>
    /// Redraws the cloud panels from the current settings. It is called again after the cloud is
    /// turned on or off, so the visible panel always follows CloudActive.
    /// </summary>
    private void InitialiseSyncSection()
    {
        var cloud = _settings.CloudActive;
        CloudOffPanel.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        CloudOnPanel.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;

        // The move-to-this-PC option appears only when the vault root is a UNC path or sits on a
        // network drive, as decided by IsNetworkFolder.
        MoveVaultPanel.Visibility = IsNetworkFolder(_vault.Paths.Root)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // A null LastSyncUtc means no sync has been recorded yet; otherwise the stored UTC time is
        // shown in local time.
        SyncStatusText.Text = _settings.LastSyncUtc is { } last
            ? $"Son eşitleme: {last.ToLocalTime():d MMMM HH:mm}"
            : "Henüz eşitlenmedi.";

        if (cloud)
        {
            // The task is discarded so the window can finish loading without waiting for the
            // server; the account texts fill in when the reply arrives.
            _ = LoadAccountAsync();
        }
    }

    /// <summary>Reads plan, period and seats from the server. Errors stay quiet: the settings
    /// page must open even when the server is unreachable.</summary>
    private async Task LoadAccountAsync()
    {
        // Disposed in the finally block whether the request returns, returns null or throws.
        var client = CloudClient();
        try
        {
            var account = await client.GetAccountAsync();
            if (account is null)
            {
                CloudPlanText.Text = "Abonelik bilgisi şu an alınamadı.";
                return;
            }

            // The plan text has three cases: "owner" gets the no-expiry text, a plan with
            // EntitledUntil shows that date in local time, and any other plan gets a plain active
            // text.
            CloudPlanText.Text = account.Plan == "owner"
                ? "Süresiz hesap"
                : account.EntitledUntil is { } until
                    ? $"Abonelik {until.ToLocalTime():d MMMM yyyy} tarihine kadar"
                    : "Abonelik etkin";

            // A read-only account replaces both texts with the expired message. The deletion date
            // is appended only when DeletesAt is set.
            if (!account.CanWrite)
            {
                CloudStatusText.Text = "Privalix Bulut aboneliğin sona erdi";
                CloudPlanText.Text = "Notların bu bilgisayarda güvende; değişiklikler artık eşitlenmiyor."
                    + (account.DeletesAt is { } deletes
                        ? $" Buluttaki kopya {deletes.ToLocalTime():d MMMM yyyy} tarihinde silinecek."
                        : "");
            }

            // The manage button appears only when a license key was saved on this machine by
            // CloudLicense_Click.
            ManageSubscriptionButton.Visibility = string.IsNullOrWhiteSpace(_settings.CloudLicenseKey)
                ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            client.Dispose();
        }
    }

    private void TryCloud_Click(object sender, RoutedEventArgs e) => Dialogs.OpenUrl(CloudPurchaseUrl);

    /// <summary>Polar-native self-service: the customer portal lets the person read their key,
    /// change their plan and cancel. The app does not render any billing UI.</summary>
    private void ManageSubscription_Click(object sender, RoutedEventArgs e)
        => Dialogs.OpenUrl(PolarPortalUrl);

    /// <summary>
    /// Only SyncEnabled is cleared. The license key and the account stay, so the cloud can be
    /// turned back on later.
    /// </summary>
    private void TurnCloudOff_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(this,
            "Bu bilgisayar artık eşitlenmeyecek. Notların burada kalır; buluttaki kopya ve öbür cihazların etkilenmez, aboneliğin de sürer. İstediğin zaman yeniden açabilirsin.\n\nKapatılsın mı?",
            "Eşitlemeyi kapat"))
        {
            return;
        }

        _settings.SyncEnabled = false;
        _settings.Save();
        InitialiseSyncSection();
    }

    /// <summary>Puts this device's master key, sealed, in a one-time mailbox and shows the code
    /// as a QR for the other device to scan.</summary>
    private async void PairPhone_Click(object sender, RoutedEventArgs e)
    {
        // Assigned only inside the try. The catch returns, so the dialog below always receives a
        // code.
        string code;
        try
        {
            // The using ends with the try block, so the client is disposed before the pairing
            // window opens.
            using var client = CloudClient();
            var handoff = PairingHandoff.New(_settings.SyncServerUrl);
            // The sealed master key is uploaded to the handoff slot before any code is shown, so a
            // device that scans the code finds the box already filled.
            await client.PutPairingBoxAsync(handoff.Slot, handoff.SealMasterKey(_vault.Keys.MasterKey));
            code = handoff.ToQrText();
        }
        catch (Exception x)
        {
            SyncStatusText.Text = "Eşleştirme kodu hazırlanamadı: " + x.Message;
            return;
        }

        new PairingWindow(code) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Flow: ask for a key and try to open an account without transfer. If the license is already
    /// bound elsewhere, offer to join that account (Yes) or, after a second danger confirmation,
    /// retry with transfer (No). On Created, AlreadyOpen or Transferred, turn sync on, store the
    /// key, save, redraw the section and create the cloud recovery code without a further prompt.
    /// </summary>
    private async void CloudLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = TextPrompt.Ask(this, "Privalix Bulut",
            "Lisans anahtarını yapıştır (PRIVALIX- ile başlar). Anahtar, satın aldıktan sonra Polar müşteri portalında görünür: polar.sh/vendor-org/portal → ödemede kullandığın e-postayla gir → Privalix Bulut.");
        // Both a cancelled prompt (null) and blank input stop here.
        if (string.IsNullOrWhiteSpace(key)) return;

        var outcome = await OpenCloudAccountAsync(key.Trim(), transfer: false);
        if (outcome == SyncClient.AccountOutcome.AlreadyInUse)
        {
            // Either someone else's key or the owner created another account; the code of the
            // other account gets them in.
            var choice = Dialogs.Choose(this,
                "Bu lisans daha önce açılmış bir Privalix Bulut hesabına bağlı.\n\n" +
                "O hesabın bulut kurtarma kodu sende mi?\n\n" +
                "· Evet: kodla o hesaba bağlan (notların oradan gelir).\n" +
                "· Hayır: kodu kaybettim, aboneliği bu bilgisayardaki yeni hesaba taşı.",
                "Lisans başka hesapta");
            if (choice == MessageBoxResult.Yes)
            {
                // Hands over to the join flow, which asks for the recovery code itself; nothing
                // from this attempt is saved.
                JoinCloud_Click(sender, e);
                return;
            }
            // Any answer other than Yes or No, such as closing the dialog, abandons the attempt.
            if (choice != MessageBoxResult.No)
            {
                return;
            }

            if (!Dialogs.ConfirmDanger(this,
                "Abonelik bu bilgisayara taşınsın mı?\n\n" +
                "· Eski hesaptaki notlara artık ulaşılamaz: kod olmadan o hesabı biz de açamayız.\n" +
                "· Eski hesaba bağlı başka bir cihazın varsa (telefon, öbür bilgisayar) o cihaz eşitlemeyi durdurur; üzerindeki notlar silinmez, sonra bu hesaba bağlanabilir.\n" +
                "· Eski hesap sunucudan 30 gün sonra silinir.\n" +
                "· Bir abonelik 7 günde en fazla bir kez taşınabilir.\n\n" +
                "Kodu bulabilirsen taşıma yerine \"Privalix Bulut hesabım var\" ile bağlan.",
                "Aboneliği taşı"))
            {
                return;
            }
            outcome = await OpenCloudAccountAsync(key.Trim(), transfer: true);
        }
        // Only these three outcomes count as success. For example, a transfer retry that returns
        // TransferCooldown falls into the error switch below.
        if (outcome is not (SyncClient.AccountOutcome.Created or SyncClient.AccountOutcome.AlreadyOpen
            or SyncClient.AccountOutcome.Transferred))
        {
            // A null outcome means OpenCloudAccountAsync hit an exception and has already shown
            // its own error, so no second message is shown.
            if (outcome is { } failed)
            {
                Dialogs.Error(this, failed switch
                {
                    SyncClient.AccountOutcome.AlreadyInUse => "Bu lisans başka bir Privalix hesabında kullanılıyor.",
                    SyncClient.AccountOutcome.NotActive => "Bu lisansın süresi dolmuş.",
                    SyncClient.AccountOutcome.TransferCooldown =>
                        "Bu abonelik son 7 gün içinde zaten taşınmış. Bir süre sonra yeniden dene ya da info@vendor.example'a yaz.",
                    _ => "Lisans doğrulanamadı. Anahtarı kontrol et.",
                }, "Privalix");
            }
            return;
        }

        _settings.SyncEnabled = true;
        // The key is stored trimmed, the same form that was sent to the server.
        _settings.CloudLicenseKey = key.Trim();
        _settings.LastEntitlementRefreshUtc = DateTimeOffset.UtcNow;
        _settings.Save();
        InitialiseSyncSection();

        Dialogs.Info(this,
            "Privalix Bulut hazır, notların gönderiliyor.\n\nŞimdi bulut kurtarma kodunu oluşturacağız: yeni bir telefona ya da bilgisayara geçerken bu kod gerekir.",
            "Privalix");
        // askFirst is false because the user has just agreed to the recovery-code step in the
        // message above.
        await CreateCloudRecoveryCodeAsync(askFirst: false);
    }

    /// <summary>Opens a cloud account from a Polar license key, bound to this vault's master key.</summary>
    private async Task<SyncClient.AccountOutcome?> OpenCloudAccountAsync(string licenseKey, bool transfer)
    {
        // The client is built with an empty token because the account may not exist yet. The
        // server instead receives a hash of the master-key token, which binds the new account to
        // this vault. It returns null after showing an error when any exception occurs.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            using var client = new SyncClient(_settings.SyncServerUrl, "");
            return await client.CreateAccountAsync(
                SyncProtocol.AuthTokenHash(_vault.Keys.MasterKey), "polar", licenseKey, transfer);
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Privalix Bulut'a bağlanılamadı: " + x.Message, "Privalix");
            return null;
        }
        finally
        {
            // Runs on every path, including the early return from the catch, so the wait cursor
            // never stays on.
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>A new device's side: asks for the code from an existing cloud device, fetches the
    /// envelope, and turns the local defter into that account's copy. Every local note is copied
    /// into a brand-new defter first, so a wrong code or a network failure never loses anything;
    /// the old file is only a backup afterwards.</summary>
    private async void JoinCloud_Click(object sender, RoutedEventArgs e)
    {
        // Flow: fetch the master key for a recovery code. If it matches this vault's key, only
        // re-enable sync. Otherwise confirm, check the PIN, build a new vault in a fresh folder
        // with the fetched key and the same PIN, copy the notes into it, remember that folder,
        // show the new local recovery code and shut down.
        var code = TextPrompt.Ask(this, "Privalix Bulut hesabım var",
            "Bulut kurtarma kodunu gir. Kodu, Privalix Bulut'u açtığın cihazda Ayarlar → Privalix Bulut → Bulut kurtarma kodu ile oluşturabilirsin.");
        // Only a cancelled prompt (null) stops here; any text, even empty, is passed on to the
        // fetch.
        if (code is null)
        {
            return;
        }
        Mouse.OverrideCursor = Cursors.Wait;
        Privalix.Client.CloudJoin.Result result;
        try
        {
            result = await Privalix.Client.CloudJoin.FetchMasterKeyAsync(code);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // No key means the fetch failed. Its Problem text is shown, or a generic message when
        // Problem is null.
        if (result.MasterKey is not { } masterKey)
        {
            Dialogs.Error(this, result.Problem ?? "Bağlanılamadı.", "Privalix");
            return;
        }
        // A constant-time byte comparison. If the keys are equal, this vault already belongs to
        // the account, so no copy or restart is needed.
        if (System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(masterKey, _vault.Keys.MasterKey))
        {
            // Same safe, the cloud just was off on this device.
            Privalix.Client.CloudJoin.TurnOn(_settings);
            _settings.Save();
            InitialiseSyncSection();
            Dialogs.Info(this, "Privalix Bulut yeniden açıldı.", "Privalix");
            return;
        }

        // Counts the active and the archived notes, the ones VaultImport.CopyNotes copies.
        var count = _vault.Notes.CountIn(Privalix.Core.Model.NoteScope.Active)
                    + _vault.Notes.CountIn(Privalix.Core.Model.NoteScope.Archived);
        if (!Dialogs.Confirm(this,
            $"Hesabın bulundu. Bu bilgisayardaki {count} not hesabına aktarılacak ve öbür cihazlarındaki notlarla birleşecek.\n\n"
            + "· Bu bilgisayar için yeni bir kurtarma kodu verilecek.\n"
            + "· Şimdiki defter silinmez; yedek olarak olduğu yerde kalır.\n"
            + "· Bitince Privalix yeniden açılır, aynı PIN'le girersin.\n\nDevam edilsin mi?",
            "Privalix Bulut hesabına bağlan"))
        {
            return;
        }
        // The PIN is checked against the current key file before anything is written, because the
        // new vault is created with the same PIN.
        var pin = TextPrompt.AskSecret(this, "PIN",
            "Devam etmek için PIN'ini gir. Yeni defterde de aynı PIN geçerli olacak.");
        if (pin is null)
        {
            return;
        }
        if (!VaultKeyManager.UnlockWithPin(_vault.KeyFile, pin).Success)
        {
            Dialogs.Error(this, "PIN yanlış.", "Privalix");
            return;
        }

        var target = Privalix.Client.CloudJoin.LocalVaultFolder();

        string recoveryCode;
        VaultImport.ImportResult imported;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            (recoveryCode, imported) = await Task.Run(() =>
            {
                Directory.CreateDirectory(target);
                // Creates the vault with the fetched master key. Its out parameter returns a new
                // local recovery code, which is passed on as recoveryCode.
                var created = PrivalixVault.Create(
                    new Privalix.Core.Data.PrivalixPaths(target), pin, out var fresh, masterKey);
                if (!created.Success)
                {
                    throw new InvalidOperationException(created.Message ?? "Yeni defter kurulamadı.");
                }
                // The new vault is disposed once the copy is done, so its files are released
                // before the app restarts into it.
                using var newVault = created.Vault!;
                var copy = VaultImport.CopyNotes(_vault, newVault);
                return (fresh, copy);
            });
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Hesaba bağlanılamadı: " + x.Message + "\n\nŞimdiki defterin olduğu gibi duruyor.", "Privalix");
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Settings are switched only after the create and copy both succeeded.
        _settings.RememberVault(target);
        Privalix.Client.CloudJoin.TurnOn(_settings);
        _settings.Save();

        // The new local recovery code is shown before shutdown because nothing else presents it
        // again.
        new RecoveryCodeWindow(recoveryCode,
            "Yeni kurtarma kodunu sakla",
            "Bu bilgisayardaki defterin PIN'ini unutursan bu kod gerekir (eski kod yalnızca eski defteri açar). Parola yöneticine kaydet. Bu ekran bir daha gösterilmeyecek.")
        { Owner = this }.ShowDialog();

        Dialogs.Info(this, $"{imported.Notes} not hesabına aktarıldı"
            + (imported.MissingAttachments > 0 ? $" ({imported.MissingAttachments} ekin içeriği bu bilgisayarda yoktu)" : "")
            + ".\n\nPrivalix şimdi kapanacak. Yeniden açtığında PIN'inle gir; notların öbür cihazlarınla eşitlenir.", "Privalix");
        // Shutting down leaves this session on the old vault; the next start opens the remembered
        // folder.
        Application.Current.Shutdown();
    }

    private async void CloudRecoveryCode_Click(object sender, RoutedEventArgs e)
        => await CreateCloudRecoveryCodeAsync(askFirst: true);

    /// <summary>
    /// Generates a code and uploads the master key wrapped with it, stored under a lookup value
    /// derived from the same code. The code is shown only after the upload succeeds, and any
    /// failure is reported in a dialog instead of being thrown.
    /// </summary>
    private async Task CreateCloudRecoveryCodeAsync(bool askFirst)
    {
        if (askFirst && !Dialogs.Confirm(this,
            "Yeni bir bulut kurtarma kodu üretilecek; öncekinin yerine geçer. Bu kodla, bilgisayar olmadan yeni bir telefonu hesabına ekleyebilirsin. Devam edilsin mi?",
            "Onay"))
        {
            return;
        }
        try
        {
            using var client = CloudClient();
            var code = RecoveryCode.Generate();
            await client.PutRecoveryEnvelopeAsync(
                CloudRecovery.Lookup(code), CloudRecovery.Wrap(_vault.Keys.MasterKey, code));
            new RecoveryCodeWindow(code,
                "Bulut kurtarma kodunu sakla",
                "Yeni bir telefonda Privalix'i açıp \"Privalix Bulut hesabım var\" dediğinde bu kod istenir. " +
                "Koda sahip olan notlarını açabilir: parola yöneticine kaydet. Bu ekran bir daha gösterilmeyecek.")
            { Owner = this }.ShowDialog();
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Bulut kurtarma kodu oluşturulamadı: " + x.Message, "Privalix");
        }
    }

    private void Devices_Click(object sender, RoutedEventArgs e)
    {
        // Passes the CloudClient method itself, not a client, so the devices window can build its
        // own clients when it needs them.
        new DevicesWindow(CloudClient) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The button is disabled for the whole run so two syncs cannot overlap; the finally block
    /// restores it even when the sync throws.
    /// </summary>
    private async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        SyncNowButton.IsEnabled = false;
        SyncNowButton.Content = "Eşitleniyor…";
        try
        {
            using var client = CloudClient();
            var agent = new SyncAgent(_vault, client, _settings.SyncServerUrl);
            var report = await agent.SynchroniseAsync();
            SyncStatusText.Text = report.Summary;
            // The sync time is recorded only after success; a failure, reported through Message,
            // keeps the previous time.
            if (report.Message == null) _settings.LastSyncUtc = DateTimeOffset.UtcNow;
            // Saved even when the report carries a Message, which keeps the previous LastSyncUtc.
            _settings.Save();
            RefreshStatistics();
        }
        catch (Exception x)
        {
            // Someone whose account is full must hear which device to remove, not a protocol code.
            SyncStatusText.Text = SyncClient.IsDeviceLimit(x)
                ? "Eşitlenmedi: Privalix Bulut hesabın 5 cihazda kullanılıyor. Ayarlar → Privalix Bulut → Cihazlar'dan kullanmadığın birini kaldır."
                : "Eşitleme başarısız: " + x.Message;
        }
        finally
        {
            SyncNowButton.IsEnabled = true;
            SyncNowButton.Content = "Şimdi eşitle";
        }
    }

    /// <summary>Copies the shared-folder vault down to this PC's own folder.
    ///
    /// Everything is pushed to the server first, the local copy is restored from a fresh backup
    /// with its own key file, the settings switch, and the old files are left where they are, so
    /// another PC using the shared copy keeps working.</summary>
    private async void MoveVaultLocal_Click(object sender, RoutedEventArgs e)
    {
        // Guards run in order: the vault must be on a network location and the cloud must be
        // active, because after the move this PC stays in step with the others only through the
        // server.
        var source = _vault.Paths.Root;
        if (!IsNetworkFolder(source))
        {
            Dialogs.Info(this, "Kasa zaten bu bilgisayarda:\n" + source, "Privalix");
            return;
        }
        if (!_settings.CloudActive)
        {
            Dialogs.Error(this,
                "Önce Privalix Bulut'u aç. Taşınan notlar öbür cihazlarla yalnızca Privalix Bulut üzerinden eşitlenir.",
                "Privalix");
            return;
        }

        // The default target is LocalApplicationData\Privalix\Kasa. If that folder already holds
        // entries, a local-time suffix in the form "-yyyyMMdd-HHmmss" is added so existing content
        // is never overwritten.
        var target = System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData), "Privalix", "Kasa");
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            target += "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }

        if (!Dialogs.Confirm(this,
            "Kasa bu bilgisayara kopyalanacak:\n\n"
            + $"Şimdiki yer: {source}\nYeni yer: {target}\n\n"
            + "· Önce her şey sunucuya gönderilir.\n"
            + "· NAS'taki kasa SİLİNMEZ; öbür bilgisayar onu kullanmaya devam edebilir (o da sonra kendi kasasına taşınabilir).\n"
            + "· Bundan sonra bu bilgisayar NAS'taki kasayı açmaz; değişiklikler sunucu üzerinden eşitlenir.\n"
            + "· PIN ve kurtarma kodu aynı kalır.\n\nDevam edilsin mi?",
            "Kasayı bu bilgisayara taşı"))
        {
            return;
        }

        MoveVaultLocalButton.IsEnabled = false;
        // A temp backup file with a random GUID name. The finally block deletes it on every path,
        // swallowing IOException so cleanup cannot mask the result.
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "privalix-tasima-" + Guid.NewGuid().ToString("N") + ".divitbak");
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            SyncStatusText.Text = "Sunucuya gönderiliyor…";

            using (var client = new SyncClient(_settings.SyncServerUrl, SyncProtocol.AuthToken(_vault.Keys.MasterKey)))
            {
                var agent = new SyncAgent(_vault, client, _settings.SyncServerUrl);
                var report = await agent.SynchroniseAsync();
                // The move needs a complete sync: no Message and zero Failed items.
                if (report.Message is not null || report.Failed > 0)
                {
                    Dialogs.Error(this,
                        "Taşıma yapılmadı: eşzamanlama tamamlanamadı.\n\n" + report.Summary
                        + "\n\nİnternet ve sunucu bağlantısını kontrol edip yeniden dene.",
                        "Privalix");
                    // Returning here still runs the outer finally, which re-enables the button,
                    // resets the cursor and deletes the temp file.
                    return;
                }
                // Changes not yet on the server would be lost by the copy, so refuse instead.
                var pending = agent.PendingCount();
                if (pending > 0)
                {
                    Dialogs.Error(this,
                        $"Taşıma yapılmadı: sunucuya henüz gitmemiş {pending} değişiklik var. Biraz sonra yeniden dene.",
                        "Privalix");
                    return;
                }
            }

            SyncStatusText.Text = "Kasa kopyalanıyor…";
            await Task.Run(() =>
            {
                _vault.Backups.Create(temp, true, true);
                // Restores into the target folder, passing true for the same parameter that
                // Restore_Click fills from the backup's HasKeyFile.
                BackupService.Restore(temp, target, true);
            });
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Taşıma başarısız: " + x.Message
                + "\n\nKasan olduğu yerde, hiçbir şey değişmedi.", "Privalix");
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
            MoveVaultLocalButton.IsEnabled = true;
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
        }

        // Settings change only after the backup and restore finished without throwing.
        _settings.RememberVault(target);
        _settings.Save();
        // The open vault still points at the shared folder; shutting down releases it and the
        // next start opens the new copy.
        Dialogs.Info(this, "Kasa bu bilgisayara taşındı:\n" + target
            + "\n\nUygulama şimdi kapanacak. Yeniden açtığında aynı PIN ile yeni yerdeki kasa açılır ve sunucuyla eşitlenmeye devam eder.", "Privalix");
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Treats UNC paths (leading \\) as network. Otherwise it checks the drive type of the path
    /// root: "Z:\Kasa" on a mapped drive returns true, while a relative path with an empty root
    /// returns false without building a DriveInfo.
    /// </summary>
    private static bool IsNetworkFolder(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return true;
        }
        var root = Path.GetPathRoot(path);
        return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
    }

    #endregion

    #region Updates

    /// <summary>
    /// IsChecked is set before the handlers are attached, so loading does not trigger a save. If an
    /// update is already staged, its version and the install button are shown instead of the
    /// last-check time.
    /// </summary>
    private void InitialiseUpdateSection()
    {
        AutoUpdateCheck.IsChecked = _settings.AutoUpdate;
        AutoUpdateCheck.Checked += (_, _) => SaveAutoUpdate(true);
        AutoUpdateCheck.Unchecked += (_, _) => SaveAutoUpdate(false);

        VersionText.Text = "Yüklü sürüm: " + UpdateService.CurrentVersion.ToString(3);

        if (App.Updates.StagedManifest is { } staged)
        {
            UpdateStatusText.Text = $"Sürüm {staged.Version} indirildi, kurulmayı bekliyor.";
            InstallNowButton.Visibility = Visibility.Visible;
            return;
        }
        UpdateStatusText.Text = _settings.LastUpdateCheckUtc is { } last
            ? $"Son kontrol: {last.ToLocalTime():d MMMM yyyy HH:mm}"
            : "Henüz kontrol edilmedi.";
    }

    private void SaveAutoUpdate(bool value)
    {
        _settings.AutoUpdate = value;
        _settings.Save();
    }

    /// <summary>
    /// Every result that does not throw records the check time. An Available result with a manifest
    /// downloads the update, marks it for install on exit (passing false, where InstallUpdate_Click
    /// passes true before shutting down), reads the installer's signer name and shows the install
    /// button.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateButton.Content = "Kontrol ediliyor…";
        UpdateStatusText.Text = "";
        try
        {
            var result = await App.Updates.CheckAsync();
            _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            _settings.Save();

            switch (result.State)
            {
                case UpdateState.UpToDate:
                    UpdateStatusText.Text = "En güncel sürümü kullanıyorsun.";
                    break;
                case UpdateState.MinimumVersionNotMet:
                    UpdateStatusText.Text = result.Message!;
                    break;
                case UpdateState.Error:
                    UpdateStatusText.Text = "Kontrol edilemedi: " + result.Message;
                    break;
                case UpdateState.Available:
                    if (result.Manifest is { } manifest)
                    {
                        UpdateStatusText.Text = $"Sürüm {manifest.Version} indiriliyor…";
                        CheckUpdateButton.Content = "İndiriliyor…";
                        // Progress<T> posts callbacks to the context it was created on, here the
                        // UI thread, so the label can be set directly; a ratio of 0.5 shows "%50".
                        var progress = new Progress<double>(ratio =>
                            UpdateStatusText.Text = $"Sürüm {manifest.Version} indiriliyor… %{ratio * 100:0}");
                        await App.Updates.DownloadAsync(manifest, progress);
                        App.MarkUpdateForInstallOnExit(false);
                        // A null signer name drops the signature part and the sentence simply ends
                        // with a period.
                        var signer = UpdateService.ReadSignerName(App.Updates.StagedInstaller!);
                        UpdateStatusText.Text = $"Sürüm {manifest.Version} indirildi ve doğrulandı"
                                                + (signer is null ? "." : $" (imza: {signer}).")
                                                + " Uygulamayı kapatınca kurulacak.";
                        InstallNowButton.Visibility = Visibility.Visible;
                    }
                    break;
            }
        }
        catch (Exception x)
        {
            UpdateStatusText.Text = "Güncelleme başarısız: " + x.Message;
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            CheckUpdateButton.Content = "Şimdi kontrol et";
        }
    }

    private void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(this,
            "Privalix kapanacak, güncelleme kurulacak ve uygulama yeniden açılacak. Devam edilsin mi?",
            "Onay"))
        {
            return;
        }

        // Marks the staged update for install and shuts down.
        App.MarkUpdateForInstallOnExit(true);
        Application.Current.Shutdown();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Selects the first item whose string tag parses to the given integer. With tags "5" and "15",
    /// a value of 15 selects the second item, while 7 matches nothing and selects index 0.
    /// </summary>
    private static void SelectByTag(ComboBox box, int value)
    {
        foreach (ComboBoxItem item in box.Items)
        {
            if (item.Tag is string tag && int.TryParse(tag, out var number) && number == value)
            {
                box.SelectedItem = item;
                return;
            }
        }
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the tag is not an integer string, so
    /// OnClosed keeps the existing setting in those cases.
    /// </summary>
    private static int TagValue(ComboBox box, int fallback)
        => box.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out var number)
            ? number
            : fallback;

    /// <summary>Reads the vault statistics summary, guarded against a vault that cannot be read.</summary>
    private void RefreshStatistics()
    {
        // A vault read failure writes the error into the stats text and returns, so the window
        // still opens.
        PrivalixVault.VaultStatistics stats;
        string lastBackup;
        try
        {
            stats = _vault.GetStatistics();
        }
        catch (Exception x)
        {
            StatsText.Text = "Kasa bilgileri okunamadı: " + x.Message;
            return;
        }

        // The last backup time is formatted in local time with the Turkish culture; a vault with
        // no backup shows a fixed text.
        lastBackup = stats.LastBackupAt is { } at
            ? at.ToLocalTime().ToString("d MMM yyyy HH:mm", TurkishText.TurkishCulture)
            : "henüz yok";
        // The size shown is the database bytes plus the attachment bytes.
        StatsText.Text = $"{stats.ActiveNotes} not · {stats.Notebooks} defter · {stats.Attachments} ek " +
                         $"({MimeTypes.HumanSize(stats.DatabaseBytes + stats.AttachmentBytes)})\n" +
                         $"Son yedek: {lastBackup}";
    }

    #endregion

    /// <summary>
    /// Applies the theme at once and saves; changes made before _loaded is set are ignored.
    /// </summary>
    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }
        _settings.Theme = (AppTheme)ThemeBox.SelectedIndex;
        ThemeManager.Apply(_settings.Theme);
        _settings.Save();
    }

    private void ChangePin_Click(object sender, RoutedEventArgs e)
    {
        var window = new ChangePinWindow(_vault) { Owner = this };
        if (window.ShowDialog() == true)
        {
            Dialogs.Info(this, "PIN değiştirildi. Yeni PIN tüm bilgisayarlarda geçerlidir.", "Privalix");
        }
    }

    /// <summary>
    /// Replaces this vault's local recovery code. The cloud recovery code, which is separate, is
    /// made by CreateCloudRecoveryCodeAsync.
    /// </summary>
    private void NewRecoveryCode_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(this, "Yeni bir kurtarma kodu üretilecek ve eski kod geçersiz olacak. Devam edilsin mi?", "Onay"))
        {
            return;
        }

        var code = _vault.RegenerateRecoveryCode();
        new RecoveryCodeWindow(code) { Owner = this }.ShowDialog();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        Dialogs.RevealInExplorer(_vault.Paths.Root);
    }

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first ensures there is something to reveal; the call does nothing
        // when the folder already exists.
        Directory.CreateDirectory(_vault.Paths.BackupsFolder);
        Dialogs.RevealInExplorer(_vault.Paths.BackupsFolder);
    }

    private void AdvancedToggle_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the panel from its current visibility and swaps the arrow on the button to
        // match.
        var open = AdvancedPanel.Visibility != Visibility.Visible;
        AdvancedPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        AdvancedToggle.Content = open ? "Gelişmiş ▴" : "Gelişmiş ▾";
    }

    /// <summary>
    /// Flow: pick a backup file, inspect it, require a database, pick a target folder other than
    /// the open vault, confirm using the manifest details, restore synchronously, remember the
    /// folder and shut down.
    /// </summary>
    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var file = new OpenFileDialog
        {
            Title = "Geri yüklenecek yedek dosyasını seç",
            Filter = BackupService.OpenFilter,
        };
        if (Directory.Exists(_vault.Paths.BackupsFolder))
        {
            file.InitialDirectory = _vault.Paths.BackupsFolder;
        }
        if (file.ShowDialog(this) != true)
        {
            return;
        }

        RestorePreview preview;
        try
        {
            preview = BackupService.Inspect(file.FileName);
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Yedek dosyası okunamadı: " + x.Message, "Privalix");
            return;
        }

        if (!preview.HasDatabase)
        {
            Dialogs.Error(this, "Bu dosyada veritabanı yok, geri yüklenemez.", "Privalix");
            return;
        }

        var folderPicker = new OpenFolderDialog
        {
            Title = "Geri yüklenecek klasörü seç (açık olan kasanın kendisi olamaz)",
        };
        if (folderPicker.ShowDialog(this) != true)
        {
            return;
        }
        var target = System.IO.Path.GetFullPath(folderPicker.FolderName);
        // Both paths are compared as full paths, ignoring case, so the open vault cannot be
        // selected as the restore target.
        if (string.Equals(target, _vault.Paths.Root, StringComparison.OrdinalIgnoreCase))
        {
            Dialogs.Error(this,
                "Şu anda açık olan kasanın üzerine geri yükleme yapılamaz.\n\nBoş bir klasör seç; geri yükledikten sonra kilit ekranından o klasörü açabilirsin.",
                "Privalix");
            return;
        }

        var message = $"Yedek tarihi: {preview.Manifest!.CreatedAtUtc.ToLocalTime():d MMM yyyy HH:mm}\n"
                      + $"Not sayısı: {preview.Manifest.NoteCount}\n"
                      + $"Ek dosya: {preview.AttachmentFileCount}\n"
                      + $"Anahtar dosyası: {(preview.HasKeyFile ? "var (aynı PIN geçerli)" : "yok")}\n\n"
                      + $"Hedef klasör:\n{target}\n\nGeri yüklensin mi?";
        if (!Dialogs.Confirm(this, message, "Yedeği geri yükle"))
        {
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The key file is restored only when the inspection found one in the backup.
            BackupService.Restore(file.FileName, target, preview.HasKeyFile);
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Geri yükleme başarısız: " + x.Message, "Privalix");
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // The restored folder is opened on the next start; shutting down is the simplest correct path.
        _settings.RememberVault(target);
        _settings.Save();
        Dialogs.Info(this, "Geri yükleme tamamlandı. Uygulama şimdi kapanacak; yeniden açtığında geri yüklenen defter kullanılacak.", "Privalix");
        Application.Current.Shutdown();
    }

    private void Reindex_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Returns the number of notes reindexed, which is shown in the message.
            var count = _vault.Notes.RebuildSearchIndex();
            Dialogs.Info(this, $"{count} notun arama indeksi yeniden kuruldu.", "Privalix");
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "İndeks kurulamadı: " + x.Message, "Privalix");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void CleanUp_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Returns how many orphan files were removed and the bytes freed; zero removed shows a
            // fixed message instead of a size.
            var (removed, bytes) = _vault.Attachments.CleanUpOrphanBlobs();
            Dialogs.Info(this, removed == 0
                ? "Temizlenecek artık dosya yok."
                : $"{removed} artık dosya silindi, {MimeTypes.HumanSize(bytes)} yer açıldı.", "Privalix");
            RefreshStatistics();
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Temizlik başarısız: " + x.Message, "Privalix");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void Compact_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Statistics are refreshed afterwards because compaction changes the database size.
            _vault.Database.Compact();
            Dialogs.Info(this, "Veritabanı sıkıştırıldı.", "Privalix");
            RefreshStatistics();
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Sıkıştırma başarısız: " + x.Message, "Privalix");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The statistics refresh afterwards picks up the new last-backup time.
            _vault.Backups.CreateRotatingBackup(10);
            Dialogs.Info(this, "Yedek alındı. \"Yedekler klasörünü aç\" ile görebilirsin.", "Privalix");
            RefreshStatistics();
        }
        catch (Exception x)
        {
            Dialogs.Error(this, "Yedek alınamadı: " + x.Message, "Privalix");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Saves the values that are not saved live: combo boxes fall back to their current setting
    /// when they have no valid selection, and a null check-box state counts as false.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _settings.AutoLockMinutes = TagValue(AutoLockBox, _settings.AutoLockMinutes);
        _settings.RefreshSeconds = TagValue(RefreshBox, _settings.RefreshSeconds);
        _settings.TrashRetentionDays = TagValue(TrashBox, _settings.TrashRetentionDays);
        _settings.LockOnMinimize = LockOnMinimizeCheck.IsChecked == true;
        _settings.AutoBackupOnStart = AutoBackupCheck.IsChecked == true;
        _settings.EditorFontSize = FontSlider.Value;
        _settings.Save();
        base.OnClosed(e);
    }
}
