using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privalix.Core.Sync;

namespace Privalix.Client;

/// <summary>
/// Kullanıcı ayarları: <see cref="SettingsFolder"/> altındaki tek bir JSON dosyası. Kasanın dışında
/// durur, çünkü kasanın yerini (<see cref="VaultFolder"/>) o tutar.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Privalix Bulut'un adresi; <see cref="SyncServerUrl"/> kendi değeri yoksa budur.</summary>
    public const string CloudServerUrl = "https://sync.privalix.valtario.ee";

    private const string FileName = "ayarlar.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Kullanıcıya ait klasör (LocalApplicationData/Privalix); ayar dosyası ve hata günlüğü burada.</summary>
    public static string SettingsFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Privalix");

    // --- Görünüm ---
    public AppTheme Theme { get; set; } = AppTheme.System;
    public double EditorFontSize { get; set; } = 15;
    public bool ShowPreviewPane { get; set; } = true;
    public string NoteSort { get; set; } = nameof(Privalix.Core.Model.NoteSort.PinnedThenUpdated);
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public double SidebarWidth { get; set; }
    public double ListWidth { get; set; }

    // --- Davranış ---
    public int RefreshSeconds { get; set; } = 30;
    public int TrashRetentionDays { get; set; } = 30;
    public bool AutoBackupOnStart { get; set; } = true;
    public int AutoLockMinutes { get; set; } = 10;
    public bool LockOnMinimize { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }
    public string UpdateManifestUrl { get; set; } = "https://privalix-updates.example/updates/latest.json";

    // --- Kasa ve kilit ---
    public string? VaultFolder { get; set; }
    public int FailedAttempts { get; set; }
    public DateTimeOffset? LastFailureUtc { get; set; }

    // --- Privalix Bulut ---
    public bool SyncEnabled { get; set; }
    public string SyncServerUrl { get; set; } = CloudServerUrl;
    public string? CloudLicenseKey { get; set; }
    public DateTimeOffset? LastEntitlementRefreshUtc { get; set; }
    public DateTimeOffset? LastSyncUtc { get; set; }
    public string? SyncDeviceId { get; set; }

    /// <summary>Eşzamanlama açık ve bir sunucu adresi var.</summary>
    [JsonIgnore]
    public bool CloudActive => SyncEnabled && !string.IsNullOrWhiteSpace(SyncServerUrl);

    /// <summary>Dosyayı okur; dosya yoksa ya da okunamıyorsa varsayılanlar.</summary>
    public static AppSettings Load()
    {
        try
        {
            string path = Path.Combine(SettingsFolder, FileName);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
        }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(Path.Combine(SettingsFolder, FileName), JsonSerializer.Serialize(this, JsonOptions));
    }

    public void RememberVault(string folder) => VaultFolder = Path.GetFullPath(folder);

    /// <summary>Yanlış bir deneme sayar, zamanını yazar ve kaydeder.</summary>
    public void RecordFailedAttempt()
    {
        FailedAttempts++;
        LastFailureUtc = DateTimeOffset.UtcNow;
        Save();
    }

    public void ResetFailedAttempts()
    {
        FailedAttempts = 0;
        LastFailureUtc = null;
    }

    /// <summary>Sunucu adresini kırpar (boşsa bulut adresi); değiştiyse true, kaydetmek çağırana kalır.</summary>
    public bool NormaliseSyncServer()
    {
        string normal = string.IsNullOrWhiteSpace(SyncServerUrl) ? CloudServerUrl : SyncServerUrl.Trim().TrimEnd('/');
        if (normal == SyncServerUrl) return false;
        SyncServerUrl = normal;
        return true;
    }

    /// <summary>Sunucuya her çağrıda söylenen cihaz kimliği: kalıcı bir kimlik, bu bilgisayarın adı ve platform.</summary>
    public void ConfigureSyncDevice(string platform)
    {
        if (string.IsNullOrWhiteSpace(SyncDeviceId))
        {
            SyncDeviceId = Guid.NewGuid().ToString("N");
            Save();
        }
        SyncClient.Device = new DeviceIdentity(SyncDeviceId, Environment.MachineName, platform);
    }
}
