/*
 * Turns taps and long presses on a MAUI view into Tapped and LongPressed events by hooking the
 * view's native WinUI element, and hooks it again whenever the view's handler changes. Touch long
 * presses come from Holding, mouse and pen ones from right-clicks, and hover, press and release
 * change the element's opacity as feedback.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Pointer = Microsoft.UI.Xaml.Input.PointerEventHandler;
using Holding = Microsoft.UI.Xaml.Input.HoldingEventHandler;

namespace Elbelio.Views;

// нажатие и удержание как поведение контрола, поддержка длинного нажатия мышью
public class PressBehavior : Behavior<View>
{
    private View? view;
    /// <summary>
    /// The element currently subscribed to; null while the view has no platform view, which makes
    /// SetOpacity do nothing.
    /// </summary>
    private UIElement? native;

    public event EventHandler? Tapped;
    public event EventHandler? LongPressed;

    protected override void OnAttachedTo(View bindable)
    {
        base.OnAttachedTo(bindable);
        view = bindable;
        bindable.HandlerChanged += OnHandlerChanged;
        // Called once right away because the view may already have a handler when the behavior is
        // attached.
        OnHandlerChanged(bindable, EventArgs.Empty);
    }

    protected override void OnDetachingFrom(View bindable)
    {
        bindable.HandlerChanged -= OnHandlerChanged;
        Detach();
        view = null;
        base.OnDetachingFrom(bindable);
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        // Unsubscribes from any previous element first so no handler is subscribed twice.
        Detach();
        if (view?.Handler?.PlatformView is not UIElement el)
            return;
        native = el;
        // The element raises Holding only with this set.
        el.IsHoldingEnabled = true;
        el.Tapped += OnTapped;
        el.RightTapped += OnRightTapped;
        el.Holding += OnHolding;
        el.PointerEntered += OnPointerEntered;
        el.PointerExited += OnPointerExited;
        el.PointerPressed += OnPointerPressed;
        // Release goes to the hover handler, giving 0.88 again while the pointer is still over the
        // element.
        el.PointerReleased += OnPointerEntered;
    }

    private void Detach()
    {
        if (native != null)
        {
            native.Tapped -= OnTapped;
            native.RightTapped -= OnRightTapped;
            native.Holding -= OnHolding;
            native.PointerEntered -= OnPointerEntered;
            native.PointerExited -= OnPointerExited;
            native.PointerPressed -= OnPointerPressed;
            native.PointerReleased -= OnPointerEntered;
        }

        native = null;
    }

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        e.Handled = true;
        Tapped?.Invoke(view, EventArgs.Empty);
    }

    private void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Touch long presses are reported by OnHolding, so touch right-taps are ignored to avoid a
        // second LongPressed.
        if (e.PointerDeviceType == PointerDeviceType.Touch)
            return;
        e.Handled = true;
        LongPressed?.Invoke(view, EventArgs.Empty);
    }

    private void OnHolding(object sender, HoldingRoutedEventArgs e)
    {
        // Holding is raised again when the hold completes or is canceled; only the start raises
        // LongPressed and resets the pressed 0.75 opacity.
        if (e.HoldingState != HoldingState.Started)
            return;
        e.Handled = true;
        SetOpacity(1);
        LongPressed?.Invoke(view, EventArgs.Empty);
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e) => SetOpacity(0.88);

    private void OnPointerExited(object sender, PointerRoutedEventArgs e) => SetOpacity(1);

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e) => SetOpacity(0.75);

    private void SetOpacity(double v)
    {
        if (native != null)
            native.Opacity = v;
    }
}
