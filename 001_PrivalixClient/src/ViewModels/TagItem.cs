using CommunityToolkit.Mvvm.ComponentModel;

namespace Privalix.Client.ViewModels;

/// <summary>Etiket listesindeki tek bir etiket.</summary>
public sealed partial class TagItem : ObservableObject
{
    /// <summary>
    /// Id is fixed at creation while Name can change, so lookups should go by Id.
    /// </summary>
    public required string Id { get; init; }

    [ObservableProperty]
    private string _name = "";

    /// <summary>Ekranda gösterilecek hâli — başına '#' konmuş.</summary>
    public string Display => "#" + Name;

    [ObservableProperty]
    private int _noteCount;
}
