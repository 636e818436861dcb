using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class BackupPage : ContentPage
{
    private readonly BackupViewModel vm;

    public BackupPage(BackupViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Refreshes the last backup time and the automatic copies on every appearance.
        vm.Load();
    }

    private async void OnAutoCopyTapped(object sender, TappedEventArgs e)
    {
        // The row's BindingContext is the AutoCopyRow from the template; any other sender is
        // ignored.
        if (sender is View { BindingContext: AutoCopyRow row })
            await vm.AutoCopyTappedCommand.ExecuteAsync(row);
    }
}
