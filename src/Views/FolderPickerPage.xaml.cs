using Elbelio.ViewModels;

namespace Elbelio.Views;

/// <summary>Page for <see cref="FolderPickerViewModel"/>. It shows a header with a close button
/// and the title, a breadcrumb trail of ancestor levels, the current level's subgroup rows, and
/// a footer with a “+ Группа” button and the choose action.</summary>
public partial class FolderPickerPage : ContentPage
{
    readonly FolderPickerViewModel vm;

    public FolderPickerPage(FolderPickerViewModel vm)
    {
        InitializeComponent();
        // The page keeps its own reference so the back and disappearing handlers can reach the
        // view model without casting BindingContext.
        BindingContext = this.vm = vm;
    }

    /// <summary>Hardware/gesture back returns to the parent level while drilled in, and only
    /// exits the picker once we're back at the original root.</summary>
    protected override bool OnBackButtonPressed() =>
        vm.GoUp() || base.OnBackButtonPressed();

    /// <summary>Cancels the pick when the page goes away.</summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // This runs on every disappearance, including after a confirmed choice.
        vm.Cancel();
    }

    // A tap on a folder row opens that folder.
    void OnFolderTapped(object sender, TappedEventArgs e)
    {
        // The row's BindingContext is the FolderRow from the template, so an unrelated sender does
        // nothing.
        if ((sender as View)?.BindingContext is FolderRow row)
            vm.Open(row.Id);
    }

    // A breadcrumb pill jumps straight to that level.
    void OnCrumbTapped(object sender, TappedEventArgs e)
    {
        if ((sender as View)?.BindingContext is Crumb crumb)
            vm.Open(crumb.Id);
    }
}
