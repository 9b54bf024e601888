/*
 * Imports Markdown files as notes. Collect expands the given paths into ImportSource records,
 * walking folders recursively and giving each file a notebook path built from its folder.
 * ImportAsync then reads each file, derives a title, and looks for a live note with that exact
 * title. On a match it asks through the callback, reusing an apply-to-all answer, and then skips,
 * overwrites or creates; everything is recorded in an ImportReport. Only I/O and access errors are
 * caught per file, so any other exception ends the whole import.
 */
using Privalix.Core.Data;
using Privalix.Core.Markdown;
using Privalix.Core.Model;
using Privalix.Core.Vault;

namespace Privalix.Core.Import;

/// <summary>
/// Markdown files and folders into notes: one note per file; an imported folder becomes a notebook
/// and its sub-folders notebooks under it.
/// </summary>
public sealed class MarkdownImporter(PrivalixVault vault)
{
    /// <summary>
    /// The comparison is on the lower-cased extension, so "NOT.MD" counts too.
    /// </summary>
    public static bool IsMarkdownFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".md" or ".markdown";

    /// <summary>The Markdown files among <paramref name="paths"/>; folders are searched through.</summary>
    public static IReadOnlyList<ImportSource> Collect(IReadOnlyList<string> paths)
    {
        var sources = new List<ImportSource>();
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                // Trailing separators are trimmed so GetFileName yields the folder's own name,
                // e.g. "C:\Notlar\" gives "Notlar".
                string root = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string rootName = Path.GetFileName(root);
                // Non-Markdown files are dropped, and the ordinal sort fixes the import order
                // independently of the file system's enumeration order.
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                             .Where(IsMarkdownFile).Order(StringComparer.Ordinal))
                {
                    // A file at "İş\Toplantı.md" under root "Notlar" gets notebook path
                    // "Notlar/İş"; a file directly in the root gets "Notlar". Separators become
                    // '/'.
                    string? folder = Path.GetDirectoryName(Path.GetRelativePath(root, file));
                    string notebookPath = string.IsNullOrEmpty(folder)
                        ? rootName
                        : rootName + "/" + folder.Replace(Path.DirectorySeparatorChar, '/');
                    sources.Add(new ImportSource(file, notebookPath, root));
                }
            }
            else if (File.Exists(path) && IsMarkdownFile(path))
            {
                // A single file carries no notebook path, so ImportAsync puts it in notebookId;
                // paths that are neither a folder nor a Markdown file are ignored.
                sources.Add(new ImportSource(Path.GetFullPath(path)));
            }
        }
        return sources;
    }

    /// <summary>
    /// Imports each source into its folder's notebook, else into <paramref name="notebookId"/>. A note
    /// with the same title is asked about through <paramref name="ask"/> unless an earlier answer
    /// applies to all.
    /// </summary>
    public async Task<ImportReport> ImportAsync(IReadOnlyList<ImportSource> sources, string? notebookId,
        Func<DuplicateQuestion, Task<DuplicateDecision>> ask)
    {
        var report = new ImportReport();
        DuplicateDecision? forAll = null;
        for (int index = 0; index < sources.Count; index++)
        {
            ImportSource source = sources[index];
            // Counted before reading, so files that later fail are included in Total.
            report.Total++;
            try
            {
                string body = await File.ReadAllTextAsync(source.FilePath);
                string title = TitleOf(body, source.FilePath);
                string? existingId = FindByTitle(title);
                // Copy is the default, so files without a matching title fall through to the
                // branch that creates a note.
                DuplicateChoice choice = DuplicateChoice.Copy;
                if (existingId != null)
                {
                    // The last argument is how many files are still left after this one: with 5
                    // sources at index 1 it is 3.
                    DuplicateDecision decision = forAll ?? await ask(
                        new DuplicateQuestion(title, source.FilePath, existingId, sources.Count - index - 1));
                    if (decision.ApplyToAll) forAll = decision;
                    choice = decision.Choice;
                }

                if (existingId != null && choice == DuplicateChoice.Skip)
                {
                    report.DuplicatesSkipped++;
                }
                else if (existingId != null && choice == DuplicateChoice.Overwrite)
                {
                    // Works on a clone of the existing note and replaces only its title and body,
                    // so its notebook and other fields stay as they were. A failed save is
                    // recorded as a skipped file rather than thrown.
                    Note edited = vault.Notes.Get(existingId)!.Clone();
                    edited.Title = title;
                    edited.Body = body;
                    SaveResult saved = vault.Notes.Save(edited);
                    if (saved.Success) report.NoteIds.Add(existingId);
                    else report.Skipped.Add(new ImportSkip(source.FilePath, "Var olan not güncellenemedi."));
                }
                else
                {
                    // Folder sources get their nested notebooks created or found by
                    // EnsureNotebookPath; a duplicate answered with Copy also lands here as a new
                    // note.
                    string? target = source.NotebookPath != null ? vault.EnsureNotebookPath(source.NotebookPath) : notebookId;
                    Note note = vault.Notes.Create(target, title, body);
                    report.NoteIds.Add(note.Id);
                    report.CreatedNoteIds.Add(note.Id);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                report.Skipped.Add(new ImportSkip(source.FilePath, ex.Message));
            }
        }
        return report;
    }

    /// <summary>The first heading, else a title from the text, else the file name.</summary>
    private static string TitleOf(string body, string filePath)
    {
        // A heading is a trimmed line starting with '#' whose hashes are followed by a space: "##
        // Plan" qualifies, "#etiket" does not.
        string? heading = body.Split('\n').Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith('#') && line.TrimStart('#').StartsWith(' '));
        string title = heading != null ? MarkdownText.DeriveTitle(heading) : MarkdownText.DeriveTitle(body);
        // When neither the heading nor the body yields a title, the file name without its
        // extension is used.
        return title.Length > 0 ? title : Path.GetFileNameWithoutExtension(filePath);
    }

    private string? FindByTitle(string title) => vault.Database.Read(connection =>
    {
        using var command = connection.CreateCommand();
        // Notes in the trash (DeletedAt set) are not considered, the title must match exactly, and
        // only the first match is returned.
        command.CommandText = "SELECT Id FROM Notes WHERE DeletedAt IS NULL AND Title = $title LIMIT 1;";
        command.Parameters.AddWithValue("$title", title);
        return command.ExecuteScalar() as string;
    });
}
