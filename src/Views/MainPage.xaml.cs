using Elbelio.ViewModels;
namespace Elbelio.Views;

public partial class MainPage : ContentPage
{
    public MainPage(MainViewModel vm)
    {
        // InitializeComponent runs before the binding context is set here, the reverse of the
        // order in EditPage.
        InitializeComponent();
        BindingContext = vm;
    }
}
