/*
 * Maps a file name's extension to a MIME type, turns the extension into a short upper-case label,
 * and formats a byte count as a readable size. All members are static and keep no state, and every
 * extension match ignores case.
 */
namespace Privalix.Core.Attachments;

/// <summary>Dosya adından MIME türü, kısa etiket ve okunur boyut.</summary>
public static class MimeTypes
{
    /// <summary>
    /// Keys keep the leading dot because Path.GetExtension returns it with the dot; the
    /// OrdinalIgnoreCase comparer lets ".PDF" find ".pdf".
    /// </summary>
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".bmp"] = "image/bmp",
        [".svg"] = "image/svg+xml",
        [".heic"] = "image/heic",
        [".pdf"] = "application/pdf",
        [".txt"] = "text/plain",
        [".md"] = "text/markdown",
        [".markdown"] = "text/markdown",
        [".csv"] = "text/csv",
        [".json"] = "application/json",
        [".xml"] = "application/xml",
        [".html"] = "text/html",
        [".htm"] = "text/html",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".odt"] = "application/vnd.oasis.opendocument.text",
        [".ods"] = "application/vnd.oasis.opendocument.spreadsheet",
        [".zip"] = "application/zip",
        [".mp3"] = "audio/mpeg",
        [".wav"] = "audio/wav",
        [".m4a"] = "audio/mp4",
        [".mp4"] = "video/mp4",
        [".mov"] = "video/quicktime",
    };

    /// <summary>
    /// A null name is treated as empty, and an empty or unknown extension (for example "arşiv.rar")
    /// falls back to application/octet-stream.
    /// </summary>
    public static string ForFileName(string fileName) =>
        ByExtension.TryGetValue(Path.GetExtension(fileName ?? string.Empty), out string? mime)
            ? mime
            : "application/octet-stream";

    /// <summary>"PDF", "JPG" gibi kısa tür etiketi; uzantı yoksa "DOSYA".</summary>
    public static string ShortLabel(string fileName)
    {
        // Only the dot is removed, so "rapor.pdf" gives "pdf" and then "PDF", while "README" gives
        // "" and so "DOSYA".
        string extension = Path.GetExtension(fileName ?? string.Empty).TrimStart('.');
        return extension.Length == 0 ? "DOSYA" : extension.ToUpperInvariant();
    }

    /// <summary>Okunur boyut: "512 B", "1,5 KB", "200 MB".</summary>
    public static string HumanSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int unit = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached, so huge
        // counts stay in TB. Math.Abs lets negative counts scale the same way; 1536 gives 1.5 with
        // unit 1 (KB).
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Plain bytes and values of 10 or more get no decimals, smaller ones get at most one: 1536
        // gives "1,5 KB" (Turkish comma), 1024 gives "1 KB", and 200·1024² gives "200 MB".
        string format = unit == 0 || value >= 10 ? "0" : "0.#";
        return value.ToString(format, Text.TurkishText.TurkishCulture) + " " + units[unit];
    }
}
