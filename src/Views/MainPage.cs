using Microsoft.UI.Xaml.Media;
using Elbelio.ViewModels;
using WAppWindow = Microsoft.UI.Windowing.AppWindow;
using WColorHelper = Microsoft.UI.ColorHelper;
using WElementTheme = Microsoft.UI.Xaml.ElementTheme;
using WFrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
namespace Elbelio.Views;

[Microsoft.Maui.Controls.Xaml.XamlCompilation(Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public sealed partial class MainPage : ContentPage
{

    public MainPage(MainViewModel vm) : base()
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;

        // The handler is subscribed here and never removed in this constructor, so it lives as
        // long as the carousel.
        CarouselElements.SelectionChanged += CarouselElements_SelectionChanged;

        // Editing an element scrolls the carousel to that id with animation instead of opening a
        // separate view.
        _vm.RequestEditElement = id =>
        {
            CarouselElements.ScrollTo(id, animate: true);
        };
    }
    bool _promptOpen = false;
}
