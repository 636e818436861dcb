using global::Microsoft.Maui;
using global::Microsoft.Maui.Controls;

namespace Elbelio.Views {
    public partial class EditPage : global::Microsoft.Maui.Controls.ContentPage {

        private sealed partial class ee {

            internal object cdc() {
                var card = new Border {
                    Style = (Style)FindResource("Card"),
                    Padding = new Thickness(16d, 10d, 4d, 10d)
                };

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
                options.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("OptionsText", converter: (IValueConverter)FindResource("NotEmpty")));
                texts.Children.Add(options);

                grid.Children.Add(texts);

                var menu = new Button {
                    Style = (Style)FindResource("IconButtonMuted"),
                    Text = "\uE5D4"
                };
                Grid.SetColumn(menu, 2);
                menu.SetBinding(Button.CommandProperty, new Binding("MenuCommand"));
                grid.Children.Add(menu);

                card.Content = grid;
                return card;
            }

            private object FindResource(string key) {
                object value;
                if (__root != null && __root.Resources.TryGetValue(key, out value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                return null;
            }
        }
    }
}
