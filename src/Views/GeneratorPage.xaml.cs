/*
 * Page that loads its XAML layout and binds it to the supplied view model.
 */
using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class GeneratorPage : ContentPage
{
    public GeneratorPage(GeneratorViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
