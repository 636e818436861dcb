using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Elbelio.ViewModels;

namespace Elbelio.Views;

public partial class EditPage : ContentPage
{
    /// <summary>
    /// Builds one field card; bindings use relative paths, so the caller must set the card's
    /// BindingContext to a FieldViewModel.
    /// </summary>
    protected View BuildFieldRowView()
    {
        var row = new Border { Style = (Style)LookupResource("Card"), Padding = new Thickness(16, 8, 4, 4) };
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto))
        };

        var labelRow = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
        // Spans the four columns left of the menu button, which sits alone in column 4 of the
        // header row.
        Grid.SetColumnSpan(labelRow, 4);
        var typeIcon = new Label { Style = (Style)LookupResource("Glyph"), FontSize = 16 };
        typeIcon.SetBinding(Label.TextProperty, nameof(FieldViewModel.TypeIcon));
        typeIcon.SetAppThemeColor(Label.TextColorProperty, (Color)LookupResource("PrimaryLight"), (Color)LookupResource("PrimaryDark"));
        labelRow.Children.Add(typeIcon);
        var labelText = new Label { FontFamily = "OpenSansSemibold", FontSize = 13, VerticalOptions = LayoutOptions.Center };
        labelText.SetBinding(Label.TextProperty, static (FieldViewModel f) => f.Label);
        labelText.SetAppThemeColor(Label.TextColorProperty, (Color)LookupResource("PrimaryLight"), (Color)LookupResource("PrimaryDark"));
        labelRow.Children.Add(labelText);
        grid.Children.Add(labelRow);

        // Column 4 keeps the menu button at the far right, with no row set, so it sits in the
        // header row beside the label.
        var menuButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = "\uE5D4" };
        Grid.SetColumn(menuButton, 4);
        menuButton.SetBinding(Button.CommandProperty, nameof(FieldViewModel.MenuCommand));
        grid.Children.Add(menuButton);

        // Stays in the star column, so it takes the width the visible icon buttons leave; hidden
        // buttons collapse their auto columns.
        var entry = new Entry();
        Grid.SetRow(entry, 1);
        entry.SetBinding(Entry.TextProperty, nameof(FieldViewModel.Value));
        entry.SetBinding(Entry.PlaceholderProperty, nameof(FieldViewModel.Placeholder));
        entry.SetBinding(Entry.KeyboardProperty, nameof(FieldViewModel.Keyboard));
        entry.SetBinding(InputView.MaxLengthProperty, nameof(FieldViewModel.MaxLength));
        entry.SetBinding(Entry.IsPasswordProperty, nameof(FieldViewModel.IsPassword));
        // The handler is attached after the Text binding, so it is not yet subscribed while that
        // binding is being set up.
        entry.TextChanged += OnEntryTextChanged;
        grid.Children.Add(entry);

        var revealButton = new Button { Style = (Style)LookupResource("IconButtonMuted") };
        Grid.SetRow(revealButton, 1);
        Grid.SetColumn(revealButton, 1);
        revealButton.SetBinding(Button.TextProperty, static (FieldViewModel f) => f.RevealIcon);
        revealButton.SetBinding(Button.CommandProperty, static (FieldViewModel f) => f.RevealCommand);
        revealButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.IsSecret);
        grid.Children.Add(revealButton);

        var generateButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = "\uEB40" };
        Grid.SetRow(generateButton, 1);
        Grid.SetColumn(generateButton, 2);
        generateButton.SetBinding(Button.CommandProperty, static (FieldViewModel f) => f.GenerateCommand);
        generateButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.CanGenerate);
        grid.Children.Add(generateButton);

        // Shares row 1, column 2 with the generate button, so the two must not be visible together
        // or they overlap.
        var qrButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = "\uEF6B" };
        Grid.SetRow(qrButton, 1);
        Grid.SetColumn(qrButton, 2);
        qrButton.SetBinding(Button.CommandProperty, nameof(FieldViewModel.ReadQrCommand));
        qrButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.IsTotp);
        grid.Children.Add(qrButton);

        var pickDateButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = "\uE935" };
        Grid.SetRow(pickDateButton, 1);
        Grid.SetColumn(pickDateButton, 3);
        pickDateButton.SetBinding(Button.CommandProperty, static (FieldViewModel f) => f.PickDateCommand);
        pickDateButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.IsDate);
        grid.Children.Add(pickDateButton);

        // Row 2 spans all five columns so hint text can use the full card width under the input
        // and buttons.
        var hints = new VerticalStackLayout { Margin = new Thickness(4, 0, 12, 6), Spacing = 4 };
        Grid.SetRow(hints, 2);
        Grid.SetColumnSpan(hints, 5);
        // Hides the whole hint block when HasHints is false; each label inside also has its own
        // visibility binding.
        hints.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.HasHints);
        var commonHint = new Label { FontSize = 13 };
        commonHint.TextColor = (Color)LookupResource("Danger");
        commonHint.Text = "Популярный пароль - не рекомендуется к использованию";
        // Static text; only its visibility follows the view model, so the warning wording never
        // changes per field.
        commonHint.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.IsCommon);
        hints.Children.Add(commonHint);

        var totpErrorHint = new Label { FontSize = 13 };
        totpErrorHint.TextColor = (Color)LookupResource("Danger");
        totpErrorHint.Text = "Не похоже на ключ 2FA: нужны буквы A-Z и цифры 2-7 или ссылка otpauth://";
        totpErrorHint.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.TotpError);
        hints.Children.Add(totpErrorHint);

        var totpInfoHint = new Label { FontSize = 13 };
        totpInfoHint.TextColor = (Color)LookupResource("Success");
        totpInfoHint.SetBinding(Label.TextProperty, static (FieldViewModel f) => f.TotpInfo);
        totpInfoHint.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.HasTotpInfo);
        hints.Children.Add(totpInfoHint);

        // Shown for every two-factor field, with or without an error, since it explains QR input
        // and shared storage.
        var totpExplanation = new Label { Style = (Style)LookupResource("Caption"), Text = "Ключ можно вставить или прочитать из картинки с QR-кодом (кнопка справа). Помните: пароль и код 2FA в одном хранилище - если хранилище откроют, второй фактор не защитит." };
        totpExplanation.SetBinding(VisualElement.IsVisibleProperty, static (FieldViewModel f) => f.IsTotp);
        hints.Children.Add(totpExplanation);
        grid.Children.Add(hints);

        row.Content = grid;
        return row;
    }

    /// <summary>
    /// Looks in the page's own resources first, then the application's.
    /// </summary>
    private object LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Throws if there is no current application or the key is not in its resources, so a
        // missing style or color fails while the card is built.
        return Application.Current!.Resources[key];
    }
}
