/*
 * Connects the audit page to its AuditViewModel: each tap or click handler takes the AuditRow or
 * AuditTab bound to the tapped view and passes it to the matching view-model command. The view
 * model reloads whenever the page appears and can ask the page to scroll a row into view through
 * ScrollRequested.
 */
using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class AuditPage : ContentPage
{
    private readonly AuditViewModel vm;

    public AuditPage(AuditViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
        // MakeVisible scrolls only as far as needed to show the row, and without animation.
        vm.ScrollRequested += row => List.ScrollTo(row, position: ScrollToPosition.MakeVisible, animate: false);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so returning to the page reloads it.
        vm.Load();
    }

    private async void OnRowTapped(object sender, TappedEventArgs e)
    {
        // Taps on views not bound to an AuditRow are ignored.
        if (sender is View v && v.BindingContext is AuditRow row)
            await vm.OpenCommand.ExecuteAsync(row);
    }

    private void OnGroupTapped(object sender, TappedEventArgs e)
    {
        if (sender is View v && v.BindingContext is AuditRow row) vm.ToggleGroupCommand.Execute(row);
    }

    private void OnRevealClicked(object sender, EventArgs e)
    {
        if (sender is View v && v.BindingContext is AuditRow row) vm.RevealGroupCommand.Execute(row);
    }

    private async void OnReplaceClicked(object sender, EventArgs e)
    {
        if (sender is View v && v.BindingContext is AuditRow row)
            await vm.ReplaceCommand.ExecuteAsync(row);
    }

    private async void OnGroupMenuClicked(object sender, EventArgs e)
    {
        if (sender is View v && v.BindingContext is AuditRow row)
            await vm.GroupMenuCommand.ExecuteAsync(row);
    }

    private void OnTabTapped(object sender, TappedEventArgs e)
    {
        if (sender is View v && v.BindingContext is AuditTab tab) vm.SelectTabCommand.Execute(tab);
    }
}
