/*
 * Observable view-model types for an audit screen: tabs with a live count and selection flag, and
 * rows that may hold child rows and a masked password. Setting IsExpanded or IsRevealed also
 * raises change notifications for the derived Shown, ExpandIcon, Password and RevealIcon values,
 * so bound views refresh.
 */
using System.Collections.Generic;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Mvvm.ComponentModel;
using Elbelio.Services;
using Elbelio.Models;

namespace Elbelio.ViewModels;

public partial class AuditTab : ObservableObject
{
    public int Index { get; init; }
    public string Label { get; init; } = "";
    public Color Color { get; init; } = Colors.Gray;
    /// <summary>
    /// Count and IsSelected get generated notifying properties and can change after creation,
    /// unlike the init-only members.
    /// </summary>
    [ObservableProperty] int count;
    [ObservableProperty] bool isSelected;
}

public partial class AuditRow : ObservableObject
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Icon { get; init; } = "";
    public Color Color { get; init; } = Colors.Gray;
    public Color Tint { get; init; } = Colors.Transparent;
    public List<AuditRow> Children { get; init; } = new();

    public bool IsGroup { get; init; }
    public bool InGroup { get; init; }
    /// <summary>
    /// A detail of only whitespace still counts as present; only an exact empty string hides it.
    /// </summary>
    public bool HasDetail => Detail != "";

    public AuditGroup? Group { get; init; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ExpandIcon), nameof(Shown))]
    bool isExpanded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Password), nameof(RevealIcon))]
    bool isRevealed;

    // the children, shown only when expanded
    public List<AuditRow> Shown => IsExpanded ? Children : new();

    /// <summary>
    /// When revealed, shows the group's Value, or an empty string if there is no Group or Value is
    /// null; the mask's fixed length hides the real length.
    /// </summary>
    public string Password => IsRevealed ? Group?.Value ?? "" : "••••••••";
    public string RevealIcon => IsRevealed ? Icons.VisibilityOff : Icons.Visibility;
    public string ExpandIcon => IsExpanded ? Icons.ExpandLess : Icons.ExpandMore;
}
