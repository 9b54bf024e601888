namespace Privalix.Core.Model;

/// <summary>Listelenen not kümesi.</summary>
public enum NoteScope
{
    Active,
    Archived,
    Trash,
    All,
}
