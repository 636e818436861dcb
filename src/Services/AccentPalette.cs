using Elbelio.Models;

namespace Elbelio.Services;

/// <summary>Цвета акцента на выбор.</summary>
public static class AccentPalette
{
    /// <summary>The app's palette, as offered for templates.</summary>
    public static readonly IReadOnlyList<Color> LightAccents = BuiltInTemplates.Colors.Select(Color.FromArgb).ToArray();

    /// <summary>"#RRGGBB", upper case.</summary>
    public static string ToHex(Color c) => c.ToHex();
}
