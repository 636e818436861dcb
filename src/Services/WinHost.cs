/*
 * Finds the app's native WinUI window as the platform view of the first MAUI window and derives
 * the handle and XamlRoot that dialogs, popups, clipboard and pickers need; before a window exists
 * these are null or zero.
 */
using Microsoft.UI.Xaml;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace Elbelio.Services;

public static class WinHost
{
    public static Microsoft.UI.Xaml.Window? Window =>
        Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

    public static IntPtr Hwnd => Window is { } w ? WindowNative.GetWindowHandle(w) : IntPtr.Zero;

    public static Microsoft.UI.Xaml.XamlRoot? XamlRoot => Window?.Content?.XamlRoot;

    public static T Attach<T>(T picker) where T : class
    {
        // Binds a picker to the window handle so it can show in a desktop app.
        InitializeWithWindow.Initialize(picker, Hwnd);
        return picker;
    }
}
