/*
 * Loads the page's XAML, then makes the passed view model its binding source.
 */
using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class ChangePasswordPage : ContentPage
{
    public ChangePasswordPage(ChangePasswordViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
