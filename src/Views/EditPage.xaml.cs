using Microsoft.Maui.Controls;
using Elbelio.ViewModels;


namespace Elbelio.Views;

public partial class EditPage : ContentPage
{
    private readonly EditViewModel vm;
    public EditPage(EditViewModel vm)
    {
        InitializeComponent();
        BindingContext = this.vm = vm;
    }

    /// <summary>
    /// Returning true consumes the back press, so leaving goes through vm.Cancel only.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        vm.Cancel();
        return true;
    }

    private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not Entry entry) { return; }
        if (entry.BindingContext is not FieldEdit f || !f.HasFilter) { return; }
        var filtered = f.Filter(e.NewTextValue);
        // Returning when the filter changes nothing stops the rewrite from re-raising this handler
        // in a loop.
        if (filtered == e.NewTextValue) { return; }
        // The rewrite is deferred to the dispatcher rather than set inside this handler; the
        // filter is re-run on the current text because it may have changed since the event fired.
        entry.Dispatcher.Dispatch(() =>
        {
            var t = f.Filter(entry.Text);
            if (t == entry.Text) { return; }
            entry.Text = t;
            entry.CursorPosition = t.Length;
        });
    }

    private void OnColorTapped(object sender, TappedEventArgs e)
    {
        if (sender is View v && v.BindingContext is ColorChoice c)
        {
            vm.PickColorCommand.Execute(c);
        }
    }

    private void OnIconTapped(object sender, TappedEventArgs e)
    {
        if (sender is View v && v.BindingContext is IconChoice c)
        {
            vm.PickIconCommand.Execute(c);
        }
    }
}
