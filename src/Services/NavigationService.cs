/*
 * Returns to the previous page by popping the current Shell's navigation stack.
 */
namespace Elbelio.Services;

/// <summary>Переходы между страницами.</summary>
public class NavigationService
{
    /// <summary>
    /// Relies on Shell.Current, so a Shell must be the window's page.
    /// </summary>
    public Task PopAsync() => Shell.Current.Navigation.PopAsync();
}
