// Stand-in for the Windows App SDK's Microsoft.UI, Microsoft.UI.Input and Microsoft.UI.Windowing (the
// colours, input enums and window types that src/ names), and for C#/WinRT's WinRT.Interop window helpers.
namespace Microsoft.UI
{
    public static class Colors
    {
        public static global::Windows.UI.Color Transparent => global::Windows.UI.Color.FromArgb(0, 255, 255, 255);
    }

    /// <summary>Named by src/; none of its members is called.</summary>
    public static class ColorHelper { }
}

namespace Microsoft.UI.Input
{
    public enum PointerDeviceType { Touch, Pen, Mouse }

    public enum HoldingState { Started, Completed, Canceled }
}

namespace Microsoft.UI.Windowing
{
    /// <summary>Named by src/; none of its members is called.</summary>
    public class AppWindow { }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        /// <summary>There is no Win32 window behind a window here, so its handle is zero.</summary>
        public static IntPtr GetWindowHandle(object target) => IntPtr.Zero;
    }

    public static class InitializeWithWindow
    {
        /// <summary>Pickers here need no owner window.</summary>
        public static void Initialize(object target, IntPtr hwnd) { }
    }
}
