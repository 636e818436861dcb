namespace Elbelio.ViewModels;

using System.Collections.ObjectModel;
using Elbelio.Models;
using Elbelio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>Creating/modifying a folder. You can specify a name, an icon (from a list prepared in advance,
/// or from the full library), and colour.</summary>
public partial class FolderEditViewModel : ObservableObject, IQueryAttributable
{
    private VaultService vault;
    private VaultFolder? folder;                       // being edited
    private string parentId = "";                      // to create
    public ObservableCollection<ColorChoice> ColorChoices { get; }
    public ObservableCollection<IconChoice> IconChoices { get; }
    public FolderEditViewModel(VaultService vault)
    { this.vault = vault; ColorChoices = new(); IconChoices = new(); }

    [ObservableProperty] private string pageTitle = "Новая группа";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string location = "";
    [ObservableProperty] private string icon = Icons.Folder;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Color), nameof(Tint))]
    private string colorHex = FolderLook.DefaultColor;
    public Color Color => Ui.ParseColor(ColorHex, "#4F46E5");
    public Color Tint => Ui.Tint(Color);

    /// <summary>Query parameters: `?parent={id}` (new folder) or `?id={id}` (edit).</summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Attributes may be applied again, for example on returning to the page. The filled choice
        // lists mark that setup has already run, so the edits made so far are kept.
        if (ColorChoices.Count > 0) return;          // only first time
        // If an id is given but not found, this falls through to the parent branch, or to the top
        // level when there is none.
        if (query.TryGetValue("id", out var id) && vault.GetFolder(id?.ToString() ?? "") is { } f)
        {
            folder = f; parentId = f.ParentId;
            PageTitle = "Группа"; Name = f.Name;
            Icon = FolderLook.Icon(f);                 // blank = just a folder: show it as it is in the list
            // A folder with an empty stored colour starts on the default colour, so the default
            // swatch is marked selected.
            ColorHex = f.Color != "" ? f.Color : FolderLook.DefaultColor;
        }
        else if (query.TryGetValue("parent", out var p))
            this.parentId = vault.GetFolder(p?.ToString() ?? "") != null ? p.ToString()! : "";

        Location = parentId == "" ? "Первый уровень" : $"В группе «{vault.PathText(parentId)}»";

        // default folder colour first
        foreach (var hex in BuiltInTemplates.Colors.Prepend(FolderLook.DefaultColor).Distinct())
            ColorChoices.Add(new ColorChoice { Hex = hex, IsSelected = hex.Equals(ColorHex, StringComparison.OrdinalIgnoreCase) });
        // and the plain folder icon, which stands for "no icon"
        foreach (var glyph in Icons.Choices.Prepend(Icons.Folder).Distinct())
            IconChoices.Add(new IconChoice { Glyph = glyph });
        // This also adds the folder's current icon to the list when it isn't among the prepared
        // choices.
        SetIcon(Icon);
    }

    [RelayCommand]
    private void PickColor(ColorChoice c)
    {
        ColorHex = c.Hex;
        // Comparing by reference selects exactly the tapped swatch.
        foreach (var x in ColorChoices) x.IsSelected = ReferenceEquals(x, c);
    }

    [RelayCommand]
    private void PickIcon(IconChoice c) => SetIcon(c.Glyph);

    /// <summary>Gives a full library. The new list item is displayed in "IconChoices".</summary>
    [RelayCommand]
    private async Task MoreIcons()
    {
        var glyph = await IconPickerViewModel.PickAsync(Icon, Color);
        if (glyph != null) SetIcon(glyph);
    }
    private void SetIcon(string glyph)
    {
        Icon = glyph;
        // A glyph from the full library is inserted at the front, so the selected icon is always
        // visible in the list.
        if (!IconChoices.Any(x => x.Glyph == glyph)) IconChoices.Insert(0, new IconChoice { Glyph = glyph });
        foreach (var x in IconChoices) x.IsSelected = x.Glyph == glyph;
    }

    [RelayCommand]
    private Task Back() => Ui.Back();

    [RelayCommand]
    private async Task Save()
    {
        // Trimming comes first, so a name made only of spaces is rejected. "/" is swapped for a
        // look-alike character, so names never contain a slash.
        Name = Name.Trim().Replace("/", "∕");
        if (Name == "") { await Ui.Alert(PageTitle, "Введите название группы"); return; }
        var f = folder ?? new VaultFolder { ParentId = parentId };
        f.Name = Name;
        // Stored as "", the folder keeps following whatever Icons.Folder is.
        f.Icon = Icon == Icons.Folder ? "" : Icon;                            // the plain folder icon is "no icon"
        // Stored as "", the folder keeps following FolderLook.DefaultColor even if that value
        // changes.
        f.Color = ColorHex.Equals(FolderLook.DefaultColor, StringComparison.OrdinalIgnoreCase) ? "" : ColorHex;  // "": default colour
        // This handles both a new folder (with the parent set) and the existing one being edited.
        vault.SaveFolder(f);
        await Ui.Back();
    }
}
