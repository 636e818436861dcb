/*
 * Holds one list row's fixed display data plus observable selection state, from which the check,
 * chevron and star visibility flags are derived.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;
using Elbelio.Models;
namespace Elbelio.ViewModels;

public partial class ListRow: ObservableObject {
  public string Id { get; init; } = "";
  public RowKind Kind { get; init; }
  public string Title { get; init; } = "";
  public string Subtitle { get; init; } = "";
  public bool HasSubtitle { get => Subtitle != ""; }
  public string Path { get; init; } = "";
  public bool HasPath { get => Path != ""; }
  public string Icon { get; init; } = "";
  public Color Color { get; init; } = Colors.Gray;
  public bool Favorite { get; init; }
  /// <summary>
  /// Rows whose Kind is the enum's default value can't be selected, so they never show a check.
  /// </summary>
  public bool CanSelect { get => Kind != default(RowKind); }
  [ObservableProperty] [NotifyPropertyChangedFor(nameof(CheckIcon))] bool isSelected;
  public string CheckIcon { get => IsSelected ? Icons.CheckCircle : Icons.Unchecked; }
  [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowCheck), nameof(ShowChevron), nameof(ShowStar))] bool selectionMode;
  public bool ShowCheck { get => SelectionMode && CanSelect; }
  /// <summary>
  /// A selectable row in selection mode shows only its check; otherwise non-Item rows show a
  /// chevron and favorite Item rows a star.
  /// </summary>
  public bool ShowChevron { get => Kind != RowKind.Item && !ShowCheck; }
  public bool ShowStar { get => Kind == RowKind.Item && Favorite && !ShowCheck; }
  public Color Tint { get; init; } = Colors.Transparent;
}
