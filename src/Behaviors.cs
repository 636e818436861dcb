using Microsoft.Maui.Controls;
using System;
using System.Windows.Input;

namespace Elbelio;

/// <summary>
/// Foco ao mudar SelectedIndex (ou constructor) do CarouselView.
/// Usa o CurrentItem já atualizado e tenta focar nativamente com retries.
/// </summary>
public partial class CarouselFocusOnIndexBehavior : Behavior<CarouselView>
{
    public static readonly BindableProperty RevealCommandProperty =
        BindableProperty.Create(nameof(RevealCommand), typeof(ICommand), typeof(CarouselFocusOnIndexBehavior));

    public ICommand RevealCommand
    {
        get => (ICommand)GetValue(RevealCommandProperty);
        set => SetValue(RevealCommandProperty, value);
    }
    /// <summary>
    /// The tree hooks run on Loaded and Unloaded, so a view that is unloaded and loaded again is
    /// hooked again.
    /// </summary>
    protected override void OnAttachedTo(CarouselView view)
    {
        base.OnAttachedTo(view);
        view.Loaded += OnViewLoaded;
        view.Unloaded += OnViewUnloaded;
    }
    protected override void OnDetachingFrom(CarouselView view)
    {
        view.Loaded -= OnViewLoaded;
        view.Unloaded -= OnViewUnloaded;
        // The tree is released here too, because detaching can happen while the view is still
        // loaded, when Unloaded would not fire.
        DetachUITree();
        base.OnDetachingFrom(view);
    }

    private void OnViewLoaded(object? sender, EventArgs e) => AttachUITree();
    private void OnViewUnloaded(object? sender, EventArgs e) => DetachUITree();
}

public partial class FocusFirstEntryBehavior : Behavior<ContentView>
{
    private CarouselView? _carousel;

    protected override void OnAttachedTo(ContentView content)
    {
        base.OnAttachedTo(content);
        content.Loaded += OnViewLoaded;
        content.Unloaded += OnViewUnloaded;
    }

    /// <summary>
    /// The carousel subscription is dropped on detach so the stored carousel does not keep calling
    /// into a detached behavior.
    /// </summary>
    protected override void OnDetachingFrom(ContentView content)
    {
        content.Loaded -= OnViewLoaded;
        content.Unloaded -= OnViewUnloaded;
        UnsubscribeCarousel();
        base.OnDetachingFrom(content);
    }
}
