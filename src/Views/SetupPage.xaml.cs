/*
 * Builds the page from its markup, then binds it to the supplied view model.
 */
using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class SetupPage : ContentPage
{
    public SetupPage(SetupViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent so the markup's bindings attach to this view model.
        BindingContext = vm;
    }
}
