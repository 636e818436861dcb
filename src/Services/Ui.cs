/*
 * Wraps MAUI dialogs, Shell navigation, colour parsing and clipboard copying for pages. Dialogs
 * are shown on the page returned by the Page property, and navigation goes through Shell.Current.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Elbelio.Services;

/// <summary>Диалоги, переходы и цвета для страниц.</summary>
public static class Ui
{
    /// <summary>
    /// Uses the first window's page, or for a Shell its current page, falling back to the shell
    /// itself when that page is null.
    /// </summary>
    private static Page Page
    {
        get
        {
            var page = Application.Current!.Windows[0].Page!;
            return page is Shell shell ? shell.CurrentPage ?? shell : page;
        }
    }

    public static Task Alert(string title, string message) => Page.DisplayAlertAsync(title, message, "OK");

    public static Task<bool> Confirm(string title, string message, string accept, string cancel = "Отмена") =>
        Page.DisplayAlertAsync(title, message, accept, cancel);

    public static async Task<string?> Sheet(string title, params string[] buttons)
    {
        // The sheet returns the cancel button's caption when it is pressed, so that caption is
        // mapped to null.
        var choice = await Page.DisplayActionSheetAsync(title, "Отмена", null, buttons);
        return choice == "Отмена" ? null : choice;
    }

    /// <summary>
    /// A cancelled prompt's null passes through the ?. operator; any entered text is trimmed.
    /// </summary>
    public static async Task<string?> Prompt(string title, string message, string initial = "", string placeholder = "") =>
        (await Page.DisplayPromptAsync(title, message, "OK", "Отмена", placeholder, -1, null, initial))?.Trim();

    public static Task GoTo(string route) => Shell.Current.GoToAsync(route);

    public static Task GoTo(string route, IDictionary<string, object> parameters) => Shell.Current.GoToAsync(route, parameters);

    public static Task Back() => Shell.Current.GoToAsync("..");

    /// <summary>
    /// An empty hex uses the fallback, and so does any string for which parsing throws.
    /// </summary>
    public static Color ParseColor(string hex, string fallback = "#4F46E5")
    {
        try { return Color.FromArgb(string.IsNullOrEmpty(hex) ? fallback : hex); }
        catch { return Color.FromArgb(fallback); }
    }

    /// <summary>
    /// Lowers the colour's alpha to make a background tint, which is stronger in the dark theme:
    /// 0.24 against 0.14.
    /// </summary>
    public static Color Tint(Color c) =>
        c.WithAlpha(Application.Current?.RequestedTheme == AppTheme.Dark ? 0.24f : 0.14f);

    public static void Copy(string text, bool sensitive) => PlatformHelper.CopyToClipboard(text, sensitive);
}
