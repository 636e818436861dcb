/*
 * Two behaviors move keyboard focus to the first Entry of the carousel page whose item is current.
 * CarouselFocusOnIndexBehavior sits on the CarouselView. While the view is loaded it listens to
 * PositionChanged, finds the visible view bound to CurrentItem and retries briefly.
 * FocusFirstEntryBehavior sits on each page's ContentView. It finds its nearest ancestor carousel
 * and focuses when its own item becomes current, or once on load when there is no carousel. Both
 * end in FocusFirstEntry.
 */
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
    protected override void OnAttachedTo(CarouselView view)
    {
        base.OnAttachedTo(view);
        _carousel = view;
        view.Loaded += OnViewLoaded;
        view.Unloaded += OnViewUnloaded;
    }
    protected override void OnDetachingFrom(CarouselView view)
    {
        view.Loaded -= OnViewLoaded;
        view.Unloaded -= OnViewUnloaded;
        // Also removes the PositionChanged handler that Loaded may have added.
        DetachUITree();
        base.OnDetachingFrom(view);
    }

    private void OnViewLoaded(object? sender, EventArgs e) => AttachUITree();
    private void OnViewUnloaded(object? sender, EventArgs e) => DetachUITree();

    private CarouselView? _carousel;

    private void AttachUITree()
    {
        if (_carousel == null) return;
        // Removing first keeps a single subscription when Loaded fires again, so each position
        // change focuses only once.
        _carousel.PositionChanged -= OnPositionChanged;
        _carousel.PositionChanged += OnPositionChanged;
        FocusCurrent();
    }

    private void DetachUITree()
    {
        if (_carousel != null) _carousel.PositionChanged -= OnPositionChanged;
    }

    private void OnPositionChanged(object? sender, PositionChangedEventArgs e) => FocusCurrent();

    /// <summary>
    /// CurrentItem is already updated when the position changes. Its view may not be realized
    /// or focusable yet, so the focus is retried a few times.
    /// </summary>
    private void FocusCurrent(int attempt = 0)
    {
        if (_carousel == null) return;
        // Both sides are typed object, so this matches by reference. A page bound to an equal but
        // distinct item is not found.
        var page = _carousel.VisibleViews.FirstOrDefault(v => v.BindingContext == _carousel.CurrentItem);
        // Stops on success or after attempt 3. With 100 ms between tries, that is at most four
        // tries over about 300 ms, then it gives up.
        if ((page != null && FocusFirstEntry(page)) || attempt >= 3) return;
        _carousel.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () => FocusCurrent(attempt + 1));
    }

    /// <summary>
    /// True only when an Entry exists and Focus accepts it. Only the first Entry in descendant
    /// order is tried.
    /// </summary>
    internal static bool FocusFirstEntry(View view) =>
        view.GetVisualTreeDescendants().OfType<Entry>().FirstOrDefault()?.Focus() == true;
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

    protected override void OnDetachingFrom(ContentView content)
    {
        content.Loaded -= OnViewLoaded;
        content.Unloaded -= OnViewUnloaded;
        UnsubscribeCarousel();
        base.OnDetachingFrom(content);
    }

    private ContentView? _content;

    /// <summary>
    /// Inside a carousel the content takes the focus whenever its item becomes current; outside
    /// one it takes it once, when loaded.
    /// </summary>
    private void OnViewLoaded(object? sender, EventArgs e)
    {
        // Taken from the sender and not cleared on unload; FocusIfCurrent does nothing until it is
        // set.
        _content = sender as ContentView;
        // Drops any earlier carousel before searching, so reloading under another carousel leaves
        // no stale handler.
        UnsubscribeCarousel();
        Element? parent = _content?.Parent;
        while (parent != null && parent is not CarouselView) parent = parent.Parent;
        // Null when no ancestor is a CarouselView; every call to FocusIfCurrent then focuses.
        _carousel = parent as CarouselView;
        if (_carousel != null) _carousel.PositionChanged += OnPositionChanged;
        FocusIfCurrent();
    }

    private void OnViewUnloaded(object? sender, EventArgs e) => UnsubscribeCarousel();

    private void UnsubscribeCarousel()
    {
        if (_carousel != null) _carousel.PositionChanged -= OnPositionChanged;
        _carousel = null;
    }

    private void OnPositionChanged(object? sender, PositionChangedEventArgs e) => FocusIfCurrent();

    private void FocusIfCurrent()
    {
        // Compares by reference, and makes a single attempt with no retry.
        if (_content != null && (_carousel == null || _content.BindingContext == _carousel.CurrentItem))
            CarouselFocusOnIndexBehavior.FocusFirstEntry(_content);
    }
}
