/*
 * Declares AgreementOverlayView, a ContentView with no members, and aliases WinUI element, image,
 * scroll viewer and text box types.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Input;
using Elbelio.ViewModels;
using static Microsoft.Maui.Controls.VisualStateManager;
using WFrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using WImage = Microsoft.UI.Xaml.Controls.Image;
using WScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
using WTextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace Elbelio.Views;
public sealed class AgreementOverlayView : ContentView
{

}
