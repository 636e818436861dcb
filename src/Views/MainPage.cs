/*
 * Declares MainPage with a _promptOpen flag, false at start, and aliases WinUI window, color,
 * theme and element types.
 */
using Microsoft.UI.Xaml.Media;
using Elbelio.ViewModels;
using WAppWindow = Microsoft.UI.Windowing.AppWindow;
using WColorHelper = Microsoft.UI.ColorHelper;
using WElementTheme = Microsoft.UI.Xaml.ElementTheme;
using WFrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
namespace Elbelio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public sealed partial class MainPage : ContentPage
{
    bool _promptOpen = false;
}
