using CommunityToolkit.Mvvm.Input;
#if WINDOWS
using Microsoft.UI.Windowing;       // AppWindow, TitleBar
using Microsoft.UI;                 // ColorHelper
using Microsoft.UI.Xaml;            // ElementTheme, FrameworkElement
using Microsoft.UI.Xaml.Input;      // KeyboardAccelerator, VirtualKeyModifiers
using Windows.System;               // VirtualKey

#endif
namespace Elbelio.Views;
public sealed class AboutView : ContentView
{

}
