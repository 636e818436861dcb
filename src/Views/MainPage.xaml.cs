/*
 * Code-behind for a MAUI page that hands taps, long presses, back presses and crumb taps to the
 * view model, and fades the list around level changes. The view model asks for list scrolling
 * through its ScrollRequested event.
 */
using Microsoft.Maui.Controls;
using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class MainPage : ContentPage
{
    readonly MainViewModel vm;

    public MainPage(MainViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
        // The scroll is queued on the page's dispatcher, so it runs on the UI thread whichever
        // thread raised the event.
        vm.ScrollRequested += row => Dispatcher.Dispatch(() =>
            List.ScrollTo(row, position: ScrollToPosition.Start, animate: false));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm.Appearing();
        ScrollCrumbs();
    }

    protected override bool OnBackButtonPressed()
    {
        // A true result means the view model handled the back press, so the default back action is
        // skipped.
        if (vm.GoBack()) { ScrollCrumbs(); return true; }
        return base.OnBackButtonPressed();
    }

    async void OnRowTapped(object? sender, EventArgs e)
    {
        if (sender is not View v || v.BindingContext is not ListRow row) return;
        // While selecting, every row, navigation rows included, takes this path and gets no fade.
        if (row.Kind is RowKind.Item || vm.IsSelecting)
        {
            if (!vm.IsSelecting)
            {
                await v.ScaleToAsync(0.97, 60);
                await v.ScaleToAsync(1, 60);
            }
            await vm.RowTapped(row);
        }
        else
        {
            // Navigation: fade-swap the whole list so the new level transitions
            // like a page switch.
            await List.FadeToAsync(0.2, 70);
            await vm.RowTapped(row);
            ScrollCrumbs();
            await List.FadeToAsync(1, 140);
        }
    }

    void OnRowLongPressed(object? sender, EventArgs e)
    {
        if (sender is View v && v.BindingContext is ListRow row) vm.RowLongPressed(row);
    }

    async void OnCrumbTapped(object? sender, TappedEventArgs e)
    {
        // The last crumb is the current level, so tapping it does nothing.
        if (sender is not View v || v.BindingContext is not Crumb c || c.IsLast) return;
        await List.FadeToAsync(0.2, 70);
        vm.OpenCrumbCommand.Execute(c);
        ScrollCrumbs();
        await List.FadeToAsync(1, 140);
    }

    /// <summary>
    /// The 80 ms delay lets ContentSize update first, so scrolling to its width shows the last
    /// crumb.
    /// </summary>
    void ScrollCrumbs() => Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(80), async () =>
    {
        if (CrumbScroll.IsVisible)
            await CrumbScroll.ScrollToAsync(CrumbScroll.ContentSize.Width, 0, false);
    });
}
