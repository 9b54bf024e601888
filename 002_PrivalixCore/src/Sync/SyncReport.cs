/*
 * Holds the counters from one sync pass and turns them into a short Turkish status line for
 * display.
 */
namespace Privalix.Core.Sync;

/// <summary>What one sync pass did. Tiny and, when nothing happened, boring.</summary>
public sealed record SyncReport(
    int Pushed,
    int Pulled,
    int Created,
    int ConflictCopies,
    int Failed,
    long Sequence,
    string? Message = null)
{
    /// <summary>
    /// Failed and Sequence are left out, so a pass where only failures occurred (Failed 2,
    /// everything else 0) reports false.
    /// </summary>
    public bool AnythingHappened => Pushed + Pulled + Created + ConflictCopies > 0;

    /// <summary>
    /// A non-null Message replaces the generated text; otherwise Pushed 3 and Pulled 1 give "3
    /// gönderildi · 1 alındı", with the new-item and conflict parts added only when their counts
    /// are positive.
    /// </summary>
    public string Summary => Message
        ?? (AnythingHappened
            ? $"{Pushed} gönderildi · {Pulled} alındı"
              + (Created > 0 ? $" · {Created} yeni" : "")
              + (ConflictCopies > 0 ? $" · {ConflictCopies} çakışan kopya" : "")
            : "Her şey güncel");
}
