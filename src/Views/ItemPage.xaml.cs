/*
 * Page code-behind that loads its view model and runs its timer only while visible, and turns
 * crumb taps into the model's open command.
 */
using System.Diagnostics.CodeAnalysis;
using Elbelio.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Elbelio.Views;

public partial class ItemPage : ContentPage
{
    private readonly ItemViewModel vm;

    public ItemPage(ItemViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm.Load();
        vm.StartTimer();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        vm.StopTimer();
    }

    private void OnCrumbTapped(object sender, TappedEventArgs e)
    {
        // Taps whose sender is not a view, or whose binding context is not a Crumb, are ignored.
        if (sender is View v && v.BindingContext is Crumb c)
            vm.OpenCrumbCommand.Execute(c);
    }
}
