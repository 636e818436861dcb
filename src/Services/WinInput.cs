/*
 * Makes text inputs and ComboBoxes borderless by setting, on the element itself, every state's
 * background and border theme brush their templates look up to one transparent brush, then zeroing
 * the control's own background, border and left and right padding.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Colors = Microsoft.UI.Colors;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Elbelio.Services;

// Снимает фон и рамку у полей ввода и ComboBox.
public static class WinInput
{
    private static readonly SolidColorBrush Clear = new(Colors.Transparent);

    private static readonly string[] TextKeys =
    [
        "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
        "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled"
    ];
    private static readonly string[] ComboKeys =
    [
        "ComboBoxBackground", "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed", "ComboBoxBackgroundFocused", "ComboBoxBackgroundDisabled",
        "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed", "ComboBoxBorderBrushFocused", "ComboBoxBorderBrushDisabled"
    ];

    public static void Plain(FrameworkElement? v)
    {
        // A ComboBox gets its own key set and every other element gets the text control keys;
        // element resources are found before app theme resources, so only this control changes.
        foreach (var k in v is ComboBox ? ComboKeys : TextKeys) v.Resources[k] = Clear;
        if (v is Control c)
        {
            c.Background = Clear;
            c.BorderThickness = new Thickness(0);
            // Top and bottom padding are kept so the height stays the same.
            c.Padding = new Thickness(0, c.Padding.Top, 0, c.Padding.Bottom);
        }
    }
}
