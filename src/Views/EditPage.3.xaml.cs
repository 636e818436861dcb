using Microsoft.Maui.Controls;
using Elbelio.ViewModels;
using Elbelio.Themes;
namespace Elbelio.Views;

public partial class EditPage : ContentPage
{
    /// <summary>
    /// Takes the edit view model through the constructor and makes it the page's binding context.
    /// </summary>
    public EditPage(EditRecordViewModel vm)
    {
        // Set before InitializeComponent, so bindings made while the XAML loads find the view
        // model at once.
        BindingContext = vm;
        InitializeComponent();
    }

    /// <summary>
    /// Looks in the page's own resources first, then the application's, and returns null when
    /// neither has the key.
    /// </summary>
    private object LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    /// <summary>
    /// Builds one field card: a header row with icon and label, reveal and menu buttons, and the
    /// value below.
    /// </summary>
    private View CreateFieldCard()
    {
        // A missing "Card" resource gives a null style here and the card keeps its default look.
        var card = new Border
        {
            Style = (Style)LookupResource("Card"),
            Padding = new Thickness(16, 8, 4, 6)
        };

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var header = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center
        };

        var typeIcon = new Label
        {
            Style = (Style)LookupResource("Glyph"),
            FontSize = 16
        };
        typeIcon.SetBinding(Label.TextProperty, new Binding("TypeIcon"));
        typeIcon.SetAppTheme(Label.TextColorProperty, LookupResource("PrimaryLight"), LookupResource("PrimaryDark"));
        header.Children.Add(typeIcon);

        var fieldLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        fieldLabel.SetBinding(Label.TextProperty, new Binding("Label"));
        fieldLabel.SetAppTheme(Label.TextColorProperty, LookupResource("PrimaryLight"), LookupResource("PrimaryDark"));
        header.Children.Add(fieldLabel);

        grid.Children.Add(header);

        var revealButton = new Button
        {
            Style = (Style)LookupResource("IconButtonMuted")
        };
        Grid.SetColumn(revealButton, 1);
        revealButton.SetBinding(Button.TextProperty, new Binding("RevealIcon"));
        revealButton.SetBinding(Button.CommandProperty, new Binding("RevealCommand"));
        // The reveal button shows only for fields whose IsSecret is true.
        revealButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSecret"));
        grid.Children.Add(revealButton);

        var menuButton = new Button
        {
            Style = (Style)LookupResource("IconButtonMuted"),
            Text = "\uE5D4"
        };
        Grid.SetColumn(menuButton, 2);
        menuButton.SetBinding(Button.CommandProperty, new Binding("MenuCommand"));
        grid.Children.Add(menuButton);

        var valueEditor = new Editor
        {
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetRow(valueEditor, 1);
        Grid.SetColumnSpan(valueEditor, 3);
        valueEditor.SetBinding(Editor.TextProperty, new Binding("Value"));
        // The editor and the dot mask below bind to the same IsPassword value, one negated through
        // "Not", so exactly one of them is visible.
        valueEditor.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPassword", converter: (IValueConverter)LookupResource("Not")));
        grid.Children.Add(valueEditor);

        // Fixed text, so the mask never shows the password's real length.
        var maskedValue = new Label
        {
            Margin = new Thickness(4, 6, 12, 8),
            FontFamily = "monospace",
            Text = "••••••••"
        };
        Grid.SetRow(maskedValue, 1);
        Grid.SetColumnSpan(maskedValue, 3);
        maskedValue.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPassword"));
        grid.Children.Add(maskedValue);

        card.Content = grid;
        return card;
    }
}
