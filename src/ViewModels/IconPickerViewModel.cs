/*
 * Shows the icons from IconCatalog in a searchable grid and returns the chosen glyph to whoever
 * awaits PickAsync. The pushed page shares this view model, and the result is a
 * TaskCompletionSource. Choose completes it with a glyph, and Cancel or Close completes it with
 * null. Each Search change rebuilds Groups: all sections when the query is blank, otherwise one
 * group of matching icons.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

/// <summary>Одна ячейка сетки: выбранная подсвечивается цветом сайта.</summary>
public class IconCell
{
    public string Glyph { get; init; } = "";
    public bool IsSelected { get; init; }
    public Color Fore { get; init; }
    public Color Back { get; init; } = Colors.Transparent;
}

/// <summary>
/// A list of cells with a section title, used as one group in the grid.
/// </summary>
public class IconGroup(string title, IEnumerable<IconCell> cells) : List<IconCell>(cells)
{
    public string Title { get; } = title;
}

public partial class IconPickerViewModel : ObservableObject
{
    /// <summary>Страница push-ится в стек навигации, результат ждём до её закрытия.</summary>
    public static async Task<string?> PickAsync(string current, Color color)
    {
        var vm = new IconPickerViewModel(current, color);
        await Shell.Current.Navigation.PushAsync(new Views.IconPickerPage(vm));
        return await vm.Result;
    }

    readonly string current;
    readonly Color color, tint;
    /// <summary>
    /// TrySetResult keeps only the first outcome, so later Cancel or Choose calls change nothing.
    /// </summary>
    readonly TaskCompletionSource<string?> result = new();

    public Task<string?> Result => result.Task;

    [ObservableProperty]
    public partial List<IconGroup> Groups { get; set; } = [];

    [ObservableProperty]
    public partial string Search { get; set; } = "";

    public IconPickerViewModel(string current, Color color)
    {
        this.current = current;
        this.color = color;
        tint = Ui.Tint(color);
        Fill("");
    }

    /// <summary>Без учёта регистра, «ё» и «е» не различаем.</summary>
    static string Norm(string s) => s.Trim().ToLowerInvariant().Replace('ё', 'е');

    void Fill(string search)
    {
        // A blank or whitespace-only query gives no words and shows the whole catalog.
        var words = Norm(search).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            Groups = [.. IconCatalog.Sections.Select(s =>
                new IconGroup(s.Title, s.Items.Select(Cell)))];
            return;
        }
        // Один значок может быть в нескольких разделах — показываем его один раз.
        var seen = new HashSet<int>();
        // An icon matches when every query word is a substring of its normalized section title,
        // words and name. For example, "Ёлка дом" becomes "елка" and "дом", and both must be
        // found.
        var hits = IconCatalog.Sections.SelectMany(s => s.Items.Select(i =>
                (i, text: Norm(s.Title + " " + i.Words + " " + i.Name.Replace('_', ' '))))
            .Where(x => words.All(x.text.Contains) && seen.Add(x.i.Code)))
            .Select(x => Cell(x.i)).ToList();
        // When nothing matches, no groups are shown.
        Groups = hits.Count > 0 ? [new IconGroup($"Найдено: {hits.Count}", hits)] : [];
    }

    IconCell Cell(IconEntry i)
    {
        var sel = i.Glyph == current;
        // Only the current glyph gets the site colour and tint. Other cells have a null Fore and a
        // transparent background.
        return new IconCell { Glyph = i.Glyph, IsSelected = sel, Fore = sel ? color : null, Back = sel ? tint : Colors.Transparent };
    }

    public void Cancel() => result.TrySetResult(null);

    [RelayCommand]
    async Task Close()
    {
        Cancel();
        await Shell.Current.Navigation.PopAsync();
    }

    [RelayCommand]
    void ClearSearch() => Search = "";

    public async Task Choose(IconCell c)
    {
        // The result is set before popping, so the awaiting caller gets the glyph and not a later
        // null.
        result.TrySetResult(c.Glyph);
        await Shell.Current.Navigation.PopAsync();
    }

    /// <summary>
    /// ClearSearch also goes through here and restores the full catalog.
    /// </summary>
    partial void OnSearchChanged(string value) => Fill(value);
}
