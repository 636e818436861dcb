/*
 * Code-behind for a MAUI page: the injected view model becomes the binding context, reloads on
 * every appearance, and receives tapped tiles through its open command.
 */
using Microsoft.Maui.Controls.Xaml;
using Elbelio.ViewModels;

namespace Elbelio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TemplatesPage : ContentPage
{
    private readonly TemplatesViewModel vm;

    public TemplatesPage(TemplatesViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm.Load();
    }

    private async void OnTileTapped(object? sender, TappedEventArgs e)
    {
        // Taps from views not bound to a TemplateTile are ignored.
        if (sender is View { BindingContext: TemplateTile tile })
        {
            await vm.OpenCommand.ExecuteAsync(tile);
        }
    }
}
