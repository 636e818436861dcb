namespace Elbelio.ViewModels;

using Elbelio.Models;

/// <summary>A folder in all the lists (browse, edit, moving). Icon and colour are resolved through
/// <see cref="FolderLook"/>, the one place a folder missing its own look falls back to the shared defaults.</summary>
public class FolderRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Info { get; init; } = "";
    public string Icon { get; init; } = Icons.Folder;
    public Color Color { get; init; } = Colors.Gray;
    public Color Tint { get; init; } = Colors.Transparent;
}

/// <summary>How a folder is shown when it has never been given its own look: the one application colour and
/// the plain folder icon. Browse, edit and the move picker all use this, so none of them keep a private copy
/// of "what a folder looks like by default".</summary>
public static class FolderLook
{
    public const string DefaultColor = "#F59E0B";

    /// <summary>
    /// An empty stored icon means the folder has no look of its own, so the plain folder icon is
    /// shown.
    /// </summary>
    public static string Icon(VaultFolder f) => f.Icon != "" ? f.Icon : Icons.Folder;

    /// <summary>
    /// DefaultColor is passed as the fallback, so every list resolves a folder without its own
    /// colour the same way.
    /// </summary>
    public static Color Color(VaultFolder f) => Services.Ui.ParseColor(f.Color, DefaultColor);

    /// <summary>
    /// Zero gets a word with no number. Otherwise the count is followed by the form Plural picks
    /// from the one, few and many forms.
    /// </summary>
    public static string CountText(int n) => n == 0 ? "Пусто" : $"{n} {MainViewModel.Plural(n, "запись", "записи", "записей")}";
}
