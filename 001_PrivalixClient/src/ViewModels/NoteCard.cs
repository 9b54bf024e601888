/*
 * Turns a NoteSummary into card text for the note list: NoteCard computes its title fallback,
 * snippet-or-preview, tag line and relative time on every read, and only Refresh raises change
 * notifications for them, so bound views update only when Refresh is called. ScopeItem is a fixed
 * sidebar entry whose only changing value is its note count.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Privalix.Core.Model;
using Privalix.Core.Text;

namespace Privalix.Client.ViewModels;

/// <summary>Bir not kartı.</summary>
public sealed partial class NoteCard : ObservableObject
{
    public required NoteSummary Summary { get; init; }

    public string Id => Summary.Id;

    /// <summary>
    /// A whitespace-only title counts as missing, so "   " also shows the placeholder.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Summary.Title) ? "(başlıksız)" : Summary.Title;

    /// <summary>
    /// A search snippet, when it has text, replaces the plain preview, and HasSnippet tells the
    /// view which one it got.
    /// </summary>
    public string Preview => string.IsNullOrWhiteSpace(Summary.Snippet) ? Summary.Preview : Summary.Snippet;

    public bool HasSnippet => !string.IsNullOrWhiteSpace(Summary.Snippet);

    public bool IsPinned => Summary.IsPinned;

    public bool HasAttachments => Summary.AttachmentCount > 0;

    public string AttachmentBadge => Summary.AttachmentCount.ToString();

    /// <summary>
    /// Tags ["iş","ev"] give "#iş  #ev", because the separator supplies the '#' for every tag after
    /// the first. An empty list gives "" rather than a lone "#".
    /// </summary>
    public string TagLine => Summary.TagNames.Count == 0 ? "" : "#" + string.Join("  #", Summary.TagNames);

    public bool HasTags => Summary.TagNames.Count > 0;

    /// <summary>Türetilmiş tüm özelliklerin değiştiğini bildirir.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(HasSnippet));
        OnPropertyChanged(nameof(IsPinned));
        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(AttachmentBadge));
        OnPropertyChanged(nameof(TagLine));
        OnPropertyChanged(nameof(HasTags));
        // TimeLine also depends on the current date, so its text can change, for example from a
        // time to "Dün", even when the summary itself has not changed.
        OnPropertyChanged(nameof(TimeLine));
    }

    /// <summary>Kısa hâli: bugün → saat; dün → "Dün 14:05"; daha eski → tarih.</summary>
    public string TimeLine
    {
        get
        {
            // Both dates are compared in local time and only by calendar day. If now is 5 March,
            // an update at 4 March 23:59 gives "Dün 23:59", and 2 March of the previous year adds
            // the year to the date.
            var local = Summary.UpdatedAt.ToLocalTime();
            var now = DateTimeOffset.Now;
            if (local.Date == now.Date)
            {
                return local.ToString("HH:mm");
            }
            if (local.Date == now.Date.AddDays(-1))
            {
                return "Dün " + local.ToString("HH:mm");
            }
            if (local.Year != now.Year)
            {
                return local.ToString("d MMM yyyy", TurkishText.TurkishCulture);
            }
            return local.ToString("d MMM", TurkishText.TurkishCulture);
        }
    }
}

/// <summary>Kenar çubuğundaki bir kapsam öğesi.</summary>
public sealed partial class ScopeItem : ObservableObject
{
    public ScopeItem(string title, string glyph, NoteScope scope, bool onlyPinned = false)
    {
        Title = title;
        Glyph = glyph;
        Scope = scope;
        OnlyPinned = onlyPinned;
    }

    public string Title { get; }
    public string Glyph { get; }
    public NoteScope Scope { get; }

    /// <summary>Bu öğe seçiliyken yalnız sabitli notlar gösterilir.</summary>
    public bool OnlyPinned { get; }

    /// <summary>
    /// The generated Count property notifies bindings when the sidebar total is updated.
    /// </summary>
    [ObservableProperty]
    private int _count;
}
