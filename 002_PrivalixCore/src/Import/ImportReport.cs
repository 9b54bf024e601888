using System.Text;

namespace Privalix.Core.Import;

/// <summary>What one Markdown import did: the notes it wrote, the duplicates left alone and the files it could not read.</summary>
public sealed class ImportReport
{
    /// <summary>Every note written, new ones and overwritten ones, in import order.</summary>
    public List<string> NoteIds { get; } = [];

    /// <summary>The notes this import created (an overwrite updates an existing note and is not here).</summary>
    public List<string> CreatedNoteIds { get; } = [];

    /// <summary>Files that failed.</summary>
    public List<ImportSkip> Skipped { get; } = [];

    /// <summary>Duplicates the user chose to skip.</summary>
    public int DuplicatesSkipped { get; set; }

    /// <summary>Files visited.</summary>
    public int Total { get; set; }

    /// <summary>The first line is the headline; then at most <paramref name="maxDetailLines"/> failed files.</summary>
    public string Summary(int maxDetailLines)
    {
        int updated = NoteIds.Count - CreatedNoteIds.Count;
        var headline = new List<string> { $"{CreatedNoteIds.Count} not içe aktarıldı" };
        if (updated > 0) headline.Add($"{updated} not güncellendi");
        if (DuplicatesSkipped > 0) headline.Add($"{DuplicatesSkipped} aynı başlıklı dosya atlandı");
        if (Skipped.Count > 0) headline.Add($"{Skipped.Count} dosya alınamadı");
        var text = new StringBuilder(string.Join(" · ", headline) + ".");
        foreach (ImportSkip skip in Skipped.Take(maxDetailLines))
            text.Append('\n').Append("• ").Append(Path.GetFileName(skip.FilePath)).Append(": ").Append(skip.Reason);
        if (maxDetailLines > 0 && Skipped.Count > maxDetailLines)
            text.Append('\n').Append($"… ve {Skipped.Count - maxDetailLines} dosya daha");
        return text.ToString();
    }
}
