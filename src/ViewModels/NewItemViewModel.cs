/*
 * Builds display tiles from the vault's item templates and starts creating a new item from the
 * chosen one. Shell navigation supplies a folder, Load rebuilds the tiles, and picking a tile
 * opens the edit page with that template id and folder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public class TemplateTile
{
    public static TemplateTile From(ItemTemplate t, bool modified = false)
    {
        var col = Ui.ParseColor(t.Color, "#4F46E5");
        // Lists up to three field labels, adding an ellipsis when there are more; fields A to E
        // give "A, B, C…". With no fields, a fixed text is used.
        var info = t.Fields.Count == 0
            ? "Только название и заметка"
            : string.Join(", ", t.Fields.Take(3).Select(f => f.Label)) + (t.Fields.Count > 3 ? "…" : "");
        return new TemplateTile
        {
            Id = t.Id, Name = t.Name, Icon = t.Icon, BuiltIn = t.BuiltIn,
            Info = modified ? "Изменен · " + info : info, Color = col, Tint = Ui.Tint(col)
        };
    }
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Info { get; init; } = "";
    public Color Color { get; init; } = Colors.Gray;
    public Color Tint { get; init; } = Colors.Transparent;
    public bool BuiltIn { get; init; }
}

public partial class NewItemViewModel : ObservableObject, IQueryAttributable
{
    private readonly VaultService _vault;
    public ObservableCollection<TemplateTile> Templates { get; } = new();
    string folder = "";

    public NewItemViewModel(VaultService vault) => _vault = vault;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing key keeps the previous folder, and a null value becomes empty.
        if (query.TryGetValue("folder", out var f)) folder = f?.ToString() ?? "";
    }

    public void Load()
    {
        // Clearing first stops repeated loads from duplicating tiles.
        Templates.Clear();
        foreach (var t in _vault.Templates) Templates.Add(TemplateTile.From(t));
    }

    [RelayCommand]
    Task Back() => Ui.Back();

    /// <summary>
    /// Navigates relative to this page, passing the tile's id and the stored folder.
    /// </summary>
    [RelayCommand]
    Task Pick(TemplateTile t) =>
        Shell.Current.GoToAsync($"../edit?template={t.Id}&folder={folder}");

    [RelayCommand]
    Task ManageTemplates() => Shell.Current.GoToAsync("../templates");
}
