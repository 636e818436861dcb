// Stand-in for WinUI's Microsoft.UI.Xaml, Microsoft.UI.Xaml.Media and Microsoft.UI.Xaml.Input: the window
// and the element tree. Nothing is drawn here; elements only hold their values, and no input arrives.
namespace Microsoft.UI.Xaml
{
    /// <summary>
    /// A desktop window with no Win32 window behind it. Its content is the root element MAUI puts in
    /// every window, already in the window's XamlRoot.
    /// </summary>
    public class Window
    {
        public UIElement? Content { get; set; } = new Controls.Border { XamlRoot = new XamlRoot() };
    }

    public sealed class XamlRoot
    {
        /// <summary>The window's client size.</summary>
        public global::Windows.Foundation.Size Size { get; } = new(1024, 768);
    }

#pragma warning disable CS0067 // No pointer or touch input reaches these elements.
    public class UIElement
    {
        public XamlRoot? XamlRoot { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsHoldingEnabled { get; set; }

        /// <summary>Nothing is laid out, so an element asks for no space.</summary>
        public global::Windows.Foundation.Size DesiredSize { get; }

        public event Input.TappedEventHandler? Tapped;
        public event Input.RightTappedEventHandler? RightTapped;
        public event Input.HoldingEventHandler? Holding;
        public event Input.PointerEventHandler? PointerEntered;
        public event Input.PointerEventHandler? PointerExited;
        public event Input.PointerEventHandler? PointerPressed;
        public event Input.PointerEventHandler? PointerReleased;

        public void Measure(global::Windows.Foundation.Size availableSize) { }
    }
#pragma warning restore CS0067

    public class FrameworkElement : UIElement
    {
        public ResourceDictionary Resources { get; set; } = [];
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public string Language { get; set; } = "";
        public ElementTheme RequestedTheme { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
    }

    public class ResourceDictionary : Dictionary<object, object> { }

    public struct Thickness(double left, double top, double right, double bottom)
    {
        public double Left = left, Top = top, Right = right, Bottom = bottom;

        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
    }

    public struct CornerRadius(double uniformRadius)
    {
        public double TopLeft = uniformRadius, TopRight = uniformRadius, BottomRight = uniformRadius, BottomLeft = uniformRadius;
    }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum TextWrapping { NoWrap = 1, Wrap = 2 }

    public enum ElementTheme { Default, Light, Dark }

    /// <summary>Named by src/; none of its members is called.</summary>
    public class VisualStateManager { }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush { }

    public class SolidColorBrush(global::Windows.UI.Color color) : Brush
    {
        public global::Windows.UI.Color Color { get; set; } = color;
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
    public delegate void RightTappedEventHandler(object sender, RightTappedRoutedEventArgs e);
    public delegate void HoldingEventHandler(object sender, HoldingRoutedEventArgs e);
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);

    public class TappedRoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public class RightTappedRoutedEventArgs
    {
        public bool Handled { get; set; }
        public global::Microsoft.UI.Input.PointerDeviceType PointerDeviceType { get; init; }
    }

    public class HoldingRoutedEventArgs
    {
        public bool Handled { get; set; }
        public global::Microsoft.UI.Input.HoldingState HoldingState { get; init; }
    }

    public class PointerRoutedEventArgs { }
}
