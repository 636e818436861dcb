/*
 * Binds the page to its unlock view model and forwards lifecycle events and AutoBio calls to it
 * after the base handlers run.
 */
using Elbelio.ViewModels;

namespace Elbelio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class UnlockPage : ContentPage
{
    readonly UnlockViewModel vm;

    public UnlockPage(UnlockViewModel vm)
    {
        InitializeComponent();
        // One instance serves as both binding source and forwarding target.
        BindingContext = this.vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm.OnAppearing();
    }

    public void AutoBio() => vm.AutoBio();

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        vm.OnDisappearing();
    }
}
