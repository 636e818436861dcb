/*
 * Backs a profile edit screen. The constructor fills color swatches from the light accent palette
 * and a fixed icon list. Load copies an existing profile's name, color and icon into bindable
 * properties. The change hooks keep each swatch and icon marked selected only when it matches
 * ColorHex or Icon. Saving checks the name, writes through the profile service, then pops
 * navigation.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class ProfileEditViewModel : ObservableObject
{
    private readonly ProfileService _profile;
    private readonly NavigationService _nav;

    public ObservableCollection<ColorChoice> ColorChoices { get; }
    public ObservableCollection<IconChoice> IconChoices { get; }

    [ObservableProperty] public partial string StatusText { get; set; } = "";
    [ObservableProperty] public partial string NameText { get; set; } = "";
    [ObservableProperty] public partial string? ColorHex { get; set; }
    [ObservableProperty] public partial string? Icon { get; set; }

    public ProfileEditViewModel(ProfileService profile, NavigationService nav)
    {
        _profile = profile;
        _nav = nav;
        ColorChoices = new ObservableCollection<ColorChoice>(AccentPalette.LightAccents.Select(c => new ColorChoice
        {
            Hex = AccentPalette.ToHex(c),
        }));
        // The empty glyph stands for no icon: Load maps a null profile icon to it, and SaveProfile
        // maps it back to null.
        IconChoices = new ObservableCollection<IconChoice>(
            new[] { "", "person", "heart", "library_books", "book", "bookmark", "star",
             "music_note", "palette", "edit", "school", "work", "travel",
             "fitness", "restaurant", "nature", "brush", "science", "flight" }
            .Select(g => new IconChoice { Glyph = g }));
    }

    /// <summary>
    /// Returns without changes when the token is null, empty or matches no profile, so the defaults
    /// stay in place.
    /// </summary>
    public void Load(string? token)
    {
        if (string.IsNullOrEmpty(token)) return;
        var profile = _profile.ByToken(token);
        if (profile == null) return;

        NameText = profile.Name;
        // Converting through Color.FromArgb and ToHex formats the string like the swatch Hex
        // values; a color outside the palette selects no swatch.
        var hex = profile.AccentColor != null ? AccentPalette.ToHex(Color.FromArgb(profile.AccentColor)) : null;
        // Marked directly because the ColorHex setter skips OnColorHexChanged when the value is
        // unchanged.
        foreach (var c in ColorChoices) c.IsSelected = c.Hex == hex;
        ColorHex = hex;
        foreach (var i in IconChoices) i.IsSelected = i.Glyph == (profile.Icon ?? "");
        Icon = profile.Icon ?? "";
    }

    partial void OnColorHexChanged(string? value)
    {
        foreach (var c in ColorChoices) c.IsSelected = c.Hex == value;
    }

    partial void OnIconChanged(string? value)
    {
        foreach (var i in IconChoices) i.IsSelected = i.Glyph == value;
    }

    [RelayCommand]
    private async Task SaveProfile()
    {
        if (string.IsNullOrWhiteSpace(NameText))
        {
            StatusText = "Enter a name";
            return;
        }

        // Whitespace-only names were rejected above; an empty Icon is stored as null.
        _profile.Update(NameText, ColorHex, string.IsNullOrEmpty(Icon) ? null : Icon);
        await _nav.PopAsync();
    }
}

public partial class ColorChoice : ObservableObject
{
    public string Hex { get; init; } = "";
    public Color Color => Color.FromArgb(Hex);
    [ObservableProperty] public partial bool IsSelected { get; set; }
}

public partial class IconChoice : ObservableObject
{
    public string Glyph { get; init; } = "";
    [ObservableProperty] public partial bool IsSelected { get; set; }
}
