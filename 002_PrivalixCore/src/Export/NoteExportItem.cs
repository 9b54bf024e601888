/*
 * Data types for export. NoteExportItem bundles a note with its notebook path, tag names and
 * attachments, all defaulting to empty. PdfExportOptions carries PDF settings; most switches
 * default to on, and the base font size is 10.5. Paper has no initializer, so it starts as
 * default(PdfPaper). BackupService.Create returns an ExportSummary giving the output path, note
 * count and bytes written.
 */
using Privalix.Core.Model;

namespace Privalix.Core.Export;

public sealed class NoteExportItem
{
    public required Note Note { get; init; }

    /// <summary>Full notebook path, e.g. "İş / Projeler / Atlas".</summary>
    public string NotebookPath { get; init; } = "";

    public IReadOnlyList<string> TagNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<Attachment> Attachments { get; init; } = Array.Empty<Attachment>();
}

public sealed class PdfExportOptions
{
    public string DocumentTitle { get; set; } = "Notlarım";
    public string? Subtitle { get; set; }

    public bool IncludeCoverPage { get; set; } = true;
    public bool IncludeTableOfContents { get; set; } = true;
    public bool IncludeMetadata { get; set; } = true;
    public bool IncludeAttachmentList { get; set; } = true;
    public bool EmbedImages { get; set; } = true;

    public PdfPaper Paper { get; set; }
    public bool StartEachNoteOnNewPage { get; set; } = true;

    public float BaseFontSize { get; set; } = 10.5f;
}

public sealed record ExportSummary(string OutputPath, int NoteCount, long BytesWritten);
