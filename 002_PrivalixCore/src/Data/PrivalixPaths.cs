namespace Privalix.Core.Data;

/// <summary>
/// Kasa klasöründeki bilinen dosya ve dizin yolları.
/// </summary>
public sealed class PrivalixPaths
{
    public PrivalixPaths(string rootFolder)
    {
        if (string.IsNullOrWhiteSpace(rootFolder))
        {
            throw new ArgumentException("Kasa klasörü boş olamaz.", nameof(rootFolder));
        }

        // Made absolute at construction, so later changes to the current directory do not move the
        // vault.
        Root = Path.GetFullPath(rootFolder);
    }

    /// <summary>Kasa klasörünün tam yolu.</summary>
    public string Root { get; }

    /// <summary>Şifreli veritabanı dosyası.</summary>
    public string DatabaseFile => Path.Combine(Root, "defter.db");

    /// <summary>Parola ile sarılı anahtar zarfı (veritabanı anahtarı + dosya anahtarı).</summary>
    public string KeyFile => Path.Combine(Root, "defter.keys");

    /// <summary>Ek dosyaların (içerik adresli) tutulduğu alt klasör.</summary>
    public string AttachmentsFolder => Path.Combine(Root, "attachments");

    /// <summary>Otomatik yedeklerin tutulduğu alt klasör.</summary>
    public string BackupsFolder => Path.Combine(Root, "backups");

    /// <summary>Bu klasörde kullanılabilir bir kasa var mı?</summary>
    public bool VaultExists => File.Exists(DatabaseFile) && File.Exists(KeyFile);

    /// <summary>Klasör yapısını yoksa oluşturur.</summary>
    public void EnsureFolders()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(AttachmentsFolder);
        Directory.CreateDirectory(BackupsFolder);
    }

    /// <summary>İçerik adresli dosyanın ek klasöründeki yolu.</summary>
    public string BlobPath(string sha256)
    {
        // At least 4 characters are required here, though only the first two are used as the
        // subfolder name.
        if (sha256.Length < 4)
        {
            throw new ArgumentException("Geçersiz içerik özeti.", nameof(sha256));
        }

        // A hash starting with "ab" goes to attachments/ab/<hash>.bin, spreading files across at
        // most 256 subfolders for hex hashes.
        return Path.Combine(AttachmentsFolder, sha256[..2], sha256 + ".bin");
    }

}
