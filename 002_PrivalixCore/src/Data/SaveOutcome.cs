namespace Privalix.Core.Data;

/// <summary>Not kaydetmenin sonuç türü.</summary>
public enum SaveOutcome
{
    Saved,
    Conflict,
    NotFound,
}
