namespace Privalix.Core.Model;

/// <summary>
/// Not listesinin sıralaması; adlar ayarlarda saklandığından değiştirilmez.
/// Sabitlenmiş notlar her sıralamada üsttedir.
/// </summary>
public enum NoteSort
{
    PinnedThenUpdated = 0,
    UpdatedAsc,
    CreatedDesc,
    CreatedAsc,
    TitleAsc,
    TitleDesc,
    Relevance,
}
