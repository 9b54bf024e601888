namespace Privalix.Core.Import;

/// <summary>One file to import, plus where it belongs in the notebook tree.</summary>
/// <param name="NotebookPath">Full notebook path, e.g. "Kök/Dersler". Null = no notebook.</param>
/// <param name="RootFolder">The folder that was imported, or null when a single file was imported.</param>
public sealed record ImportSource(string FilePath, string? NotebookPath = null, string? RootFolder = null);

/// <summary>
/// Raised when an imported note already exists. The handler answers with a
/// <see cref="DuplicateDecision"/>; <see cref="Remaining"/> is how many files are still
/// queued behind this one, so the dialog can say "x kaldı" and offer "apply to all".
/// </summary>
public sealed record DuplicateQuestion(string Title, string FilePath, string ExistingNoteId, int Remaining);

/// <summary>The answer to a <see cref="DuplicateQuestion"/>.</summary>
public sealed record DuplicateDecision(DuplicateChoice Choice, bool ApplyToAll);

/// <summary>A file that was visited but could not be imported — not a duplicate, a failure.</summary>
public sealed record ImportSkip(string FilePath, string Reason);

/// <summary>Aynı not zaten varken ne yapılacağı.</summary>
public enum DuplicateChoice { Skip, Overwrite, Copy }
