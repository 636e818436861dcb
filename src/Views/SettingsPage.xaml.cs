using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel vm;

    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloads the automatic copy status, which a backup run elsewhere may have changed.
        vm.Load();
    }
}
