/*
 * Shows a page that reloads its view model on every appearance; tapping a template tile briefly
 * shrinks it, then awaits the view model's pick command with that tile.
 */
using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class NewItemPage : ContentPage
{
    private readonly NewItemViewModel vm;

    public NewItemPage(NewItemViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm.Load();
    }

    private async void OnTileTapped(object sender, TappedEventArgs e)
    {
        // Taps from non-views or without a TemplateTile context are ignored.
        if (sender is not View v || v.BindingContext is not TemplateTile t) return;
        // микро-анимация нажатия
        await v.ScaleToAsync(0.96, 60);
        await v.ScaleToAsync(1.0, 60);
        // Runs only after the press animation completes.
        await vm.PickCommand.ExecuteAsync(t);
    }
}
