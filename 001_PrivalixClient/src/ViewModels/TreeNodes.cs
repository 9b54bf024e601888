/*
 * Models for the sidebar notebook tree and its breadcrumb path. Each node holds its children
 * directly and keeps ParentId only as an init-time value, so whoever builds the tree must keep
 * both links consistent.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Privalix.Core.Model;
using Privalix.Core.Text;

namespace Privalix.Client.ViewModels;

/// <summary>Sol çubuktaki defter ağacının bir düğümü.</summary>
public sealed partial class NotebookNode : ObservableObject
{
    public required string Id { get; init; }

    public string? ParentId { get; init; }

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private int _noteCount;

    /// <summary>
    /// New nodes start expanded, so every level is visible by default.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The collection is created once and never replaced, so bindings follow changes to it.
    /// </summary>
    public ObservableCollection<NotebookNode> Children { get; } = new();
}

/// <summary>Defter yolundaki tek bir öğe.</summary>
public sealed record NotebookCrumb(string Id, string Name, bool IsLast);
