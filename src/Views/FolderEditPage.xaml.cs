/*
 * Passes taps on color and icon items to the view model given at construction, which is also the
 * page's binding context.
 */
using Elbelio.ViewModels;
using Microsoft.Maui.Graphics;

namespace Elbelio.Views;

public partial class FolderEditPage : ContentPage
{
    private readonly FolderEditViewModel vm;

    public FolderEditPage(FolderEditViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
    }

    private void OnColorTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not View v) return;
        // The tapped view's own binding context is the chosen item; taps from anything that isn't
        // a View holding a ColorChoice are ignored.
        if (v.BindingContext is not ColorChoice c) return;
        vm.PickColorCommand.Execute(c);
    }

    private void OnIconTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not View v) return;
        if (v.BindingContext is not IconChoice i) return;
        vm.PickIconCommand.Execute(i);
    }
}
