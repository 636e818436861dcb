/*
 * Builds the edit page's field views in code. Static factories return per-item DataTemplates for
 * secret and check fields, whose bindings resolve against each field item, and share
 * CreateFieldRow for a five-column row. CreateHeader binds to the page view model's commands and
 * title. The choice template and the nested TemplateFieldCard take styles, colors and converters
 * from the page's resources through LookupResource, so they need a page instance.
 */
using Microsoft.Maui.Controls;
using Elbelio.Models;
using Elbelio.ViewModels;
using WFrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using WVisualStateManager = Microsoft.UI.Xaml.VisualStateManager;

namespace Elbelio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class EditPage : ContentPage
{
    // Linha de campo secreto: revelar, menu, valor, ícone e rótulo
    static DataTemplate CreateSecretFieldTemplate(IValueConverter? passwordConverter) => new(() =>
    {
        // The factory runs for each realized item, so these views are new each time and bind to
        // that item as BindingContext.
        var reveal = new Button();
        reveal.SetBinding(Button.TextProperty, new Binding(nameof(FieldEdit.RevealIcon)));
        reveal.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.RevealCommand)));
        // Hidden rather than left out when IsSecret is false; the Auto column 3 then collapses.
        reveal.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(FieldEdit.IsSecret)));

        var menu = new Button();
        menu.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.MenuCommand)));

        var value = new Entry();
        value.SetBinding(Entry.TextProperty, new Binding(nameof(FieldEdit.Value), BindingMode.TwoWay));
        // The passed converter maps IsPassword onto the prediction flag; with null, IsPassword's
        // value is bound unchanged.
        value.SetBinding(InputView.IsTextPredictionEnabledProperty, new Binding(nameof(FieldEdit.IsPassword), converter: passwordConverter));
        // Masking follows IsPassword while the reveal button follows IsSecret, so a secret can
        // show unmasked with its reveal button still visible.
        value.SetBinding(Entry.IsPasswordProperty, new Binding(nameof(FieldEdit.IsPassword)));

        var icon = new Label();
        icon.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.TypeIcon)));

        var label = new Entry();
        label.SetBinding(Entry.TextProperty, new Binding(nameof(FieldEdit.Label), BindingMode.TwoWay));

        // The argument order places icon, label, value, reveal and menu in columns 0 to 4.
        return CreateFieldRow(icon, label, value, reveal, menu);
    });

    // Linha de campo com caixa de seleção
    static DataTemplate CreateCheckFieldTemplate() => new(() =>
    {
        var check = new CheckBox();
        check.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(FieldEdit.IsChecked), BindingMode.TwoWay));

        var menu = new Button();
        menu.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.MenuCommand)));

        var icon = new Label();
        icon.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.TypeIcon)));

        var label = new Entry();
        label.SetBinding(Entry.TextProperty, new Binding(nameof(FieldEdit.Label), BindingMode.TwoWay));

        // No action view, so column 3 stays empty and sizes to zero.
        return CreateFieldRow(icon, label, check, null, menu);
    });

    /// <summary>
    /// An instance method, unlike the other factories, because it calls LookupResource on the page.
    /// The `as Style` casts give null instead of throwing when a resource is not a Style.
    /// </summary>
    private DataTemplate CreateChoiceFieldTemplate() => new DataTemplate(() =>
    {
        var typeIcon = new Label
        {
            Style = LookupResource("Glyph") as Style,
            FontSize = 16
        };
        // String paths here, unlike the nameof bindings above, so renaming a FieldEdit property
        // would not break compilation.
        typeIcon.SetBinding(Label.TextProperty, new Binding("TypeIcon"));
        // The first value applies in the light theme, the second in dark.
        typeIcon.SetAppTheme(Label.TextColorProperty, LookupResource("PrimaryLight"), LookupResource("PrimaryDark"));

        var fieldLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        fieldLabel.SetBinding(Label.TextProperty, new Binding("Label"));
        fieldLabel.SetAppTheme(Label.TextColorProperty, LookupResource("PrimaryLight"), LookupResource("PrimaryDark"));

        var header = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            Children = { typeIcon, fieldLabel }
        };

        var menuButton = new Button
        {
            Style = LookupResource("IconButtonMuted") as Style,
            Text = Icons.More
        };
        // Row 0 by default: the header is in column 0, this button in column 1, and the picker
        // below spans both.
        Grid.SetColumn(menuButton, 1);
        menuButton.SetBinding(Button.CommandProperty, new Binding("MenuCommand"));

        var picker = new Picker
        {
            Margin = new Thickness(0, 0, 12, 0),
            Title = "Выберите значение"
        };
        Grid.SetRow(picker, 1);
        Grid.SetColumnSpan(picker, 2);
        picker.SetBinding(Picker.ItemsSourceProperty, new Binding("Options"));
        // The list comes from the item's Options and the chosen entry binds to its ChoiceValue.
        picker.SetBinding(Picker.SelectedItemProperty, new Binding("ChoiceValue"));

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
                new ColumnDefinition(GridLength.Auto)
            },
            Children = { header, menuButton, picker }
        };

        // Padding set here overrides any padding the Card style sets.
        return new Border
        {
            Style = LookupResource("Card") as Style,
            Padding = new Thickness(16, 8, 4, 4),
            Content = grid
        };
    });

    // Linha de informação do tipo e das opções
    static View CreateOptionsInfo(IValueConverter? optionsConverter)
    {
        var typeInfo = new Label();
        typeInfo.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.TypeInfo)));

        var options = new Label();
        options.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.OptionsText)));
        // Visibility comes from optionsConverter applied to the same OptionsText the label shows.
        options.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(FieldEdit.OptionsText), converter: optionsConverter));

        var menu = new Button();
        menu.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.MenuCommand)));

        // A plain stack, not a grid, so the menu button sits right after the texts rather than at
        // the edge.
        return new HorizontalStackLayout { Children = { typeInfo, options, menu } };
    }

    // Cabeçalho: cancelar, título e mais opções
    static View CreateHeader()
    {
        var cancel = new Button();
        // Binds to EditViewModel members, so this header needs that view model as BindingContext,
        // not a field item.
        cancel.SetBinding(Button.CommandProperty, new Binding(nameof(EditViewModel.CancelCommand)));

        var title = new Entry();
        title.SetBinding(Entry.TextProperty, new Binding(nameof(EditViewModel.PageTitle), BindingMode.TwoWay));

        var more = new Button();
        more.SetBinding(Button.CommandProperty, new Binding(nameof(EditViewModel.MoreCommand)));

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            }
        };
        grid.Add(cancel, 0);
        // The title takes the Star column between the two Auto buttons.
        grid.Add(title, 1);
        grid.Add(more, 2);
        return grid;
    }

    /// <summary>
    /// Shared by both field templates. Only action may be null; the other views are always added.
    /// </summary>
    static Grid CreateFieldRow(View icon, View label, View value, View? action, View menu)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            }
        };
        grid.Add(icon, 0);
        grid.Add(label, 1);
        // The value gets the Star column, taking the width left after the four Auto columns.
        grid.Add(value, 2);
        if (action != null)
            grid.Add(action, 3);
        grid.Add(menu, 4);
        return grid;
    }

    private sealed partial class TemplateFieldCard {
        /// <summary>The page whose resources the card looks up first.</summary>
        internal EditPage Page;

        /// <summary>
        /// Page must be set before Create, since every FindResource call goes through it.
        /// </summary>
        internal object Create() {
            // Direct casts throw when a key resolves to another type, unlike the `as` casts in
            // CreateChoiceFieldTemplate.
            var card = new Border {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16d, 10d, 4d, 10d)
            };

            // The icon stays in column 0 by default, the texts go to column 1 and the menu to
            // column 2.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 14d
            };

            var icon = new Label {
                Style = (Style)FindResource("Glyph"),
                FontSize = 22d
            };
            icon.SetBinding(Label.TextProperty, new Binding("TypeIcon"));
            icon.SetAppTheme(Label.TextColorProperty, FindResource("PrimaryLight"), FindResource("PrimaryDark"));
            grid.Children.Add(icon);

            var texts = new VerticalStackLayout {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(texts, 1);

            var title = new Label {
                Style = (Style)FindResource("Title")
            };
            title.SetBinding(Label.TextProperty, new Binding("Label"));
            texts.Children.Add(title);

            var typeInfo = new Label {
                Style = (Style)FindResource("Caption")
            };
            typeInfo.SetBinding(Label.TextProperty, new Binding("TypeInfo"));
            texts.Children.Add(typeInfo);

            var options = new Label {
                Style = (Style)FindResource("Caption")
            };
            options.SetBinding(Label.TextProperty, new Binding("OptionsText"));
            // The NotEmpty resource converter decides whether the options caption shows.
            options.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("OptionsText", converter: (IValueConverter)FindResource("NotEmpty")));
            texts.Children.Add(options);

            grid.Children.Add(texts);

            var menu = new Button {
                Style = (Style)FindResource("IconButtonMuted"),
                Text = Icons.More
            };
            Grid.SetColumn(menu, 2);
            menu.SetBinding(Button.CommandProperty, new Binding("MenuCommand"));
            grid.Children.Add(menu);

            card.Content = grid;
            return card;
        }

        /// <summary>
        /// Resolves each key through the page's LookupResource.
        /// </summary>
        private object FindResource(string key) => Page.LookupResource(key);
    }
}
