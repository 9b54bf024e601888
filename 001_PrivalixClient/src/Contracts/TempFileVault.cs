using System.IO;

namespace Privalix.Client.Contracts;

/// <summary>
/// Açılan eklerin geçici kopyaları: bu oturuma ait bir klasörde tutulur, kilitlenince
/// (<see cref="Clear"/>) ve kapanınca silinir.
/// </summary>
public sealed class TempFileVault : IDisposable
{
    private static readonly HashSet<string> RiskyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".msp", ".cpl", ".lnk", ".reg", ".hta",
        ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".jar", ".sh", ".command", ".app", ".pkg", ".apk",
    };

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "Privalix-" + Guid.NewGuid().ToString("N"));

    /// <summary>İçeriği özgün adıyla kendi alt klasörüne yazar (aynı adlı iki ek çakışmaz) ve yolunu döndürür.</summary>
    public string Write(string fileName, byte[] content)
    {
        string folder = Path.Combine(_folder, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Path.GetFileName(fileName));
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>Bütün geçici kopyaları siler; açık tutulan bir dosya silinemezse kalır.</summary>
    public void Clear()
    {
        try
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Açılınca program çalıştıran dosya türleri.</summary>
    public static bool IsRisky(string fileName) => RiskyExtensions.Contains(Path.GetExtension(fileName));

    public void Dispose() => Clear();
}
