/*
 * Code-behind for the record edit page. Its list of fields draws each field as a card that is
 * built in code: one-line fields get an entry with action buttons and hints, and multi-line fields
 * get an editor that a fixed mask replaces when the field is a password. Choice, check and
 * template cards come from helpers. The constructor gives these templates to the FieldRows
 * selector and then sets the view model as binding context. Each card binds to its own FieldEdit.
 * Taps, text changes and the back button are routed to the view model or to that field.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Elbelio.ViewModels;
using Elbelio.Models;


namespace Elbelio.Views;

public partial class EditPage : ContentPage
{
    /// <summary>
    /// The same instance is the page's BindingContext; the handlers below use it to run commands
    /// without reading the context back.
    /// </summary>
    private readonly EditViewModel vm;
    public EditPage(EditViewModel vm)
    {
        InitializeComponent();
        // The rows are built in code, so the selector that FieldList declares gets its templates
        // here, before the binding context brings the fields.
        var rows = (FieldTemplateSelector)Resources["FieldRows"];
        // Each template wraps a factory method, so every list item gets a freshly built view; the
        // list then sets that view's BindingContext to the item.
        rows.Line = new DataTemplate(BuildFieldRowView);
        rows.Multi = new DataTemplate(CreateFieldCard);
        rows.Choice = CreateChoiceFieldTemplate();
        rows.Check = CreateCheckFieldTemplate();
        // The card is given the page, presumably so it can reach page members such as resources or
        // handlers.
        rows.Template = new DataTemplate(() => new TemplateFieldCard { Page = this }.Create());
        // Assigns the field and the binding context together, last, once every template slot above
        // is filled.
        BindingContext = this.vm = vm;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true tells MAUI the press is handled, so the platform does not close the page
        // itself; Cancel is the only response to the hardware back button.
        vm.Cancel();
        return true;
    }

    private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        // Shared by every Entry built in BuildFieldRowView, so the field is taken from the entry's
        // own BindingContext rather than from the page.
        if (sender is not Entry entry) { return; }
        if (entry.BindingContext is not FieldEdit f || !f.HasFilter) { return; }
        var filtered = f.Filter(e.NewTextValue);
        // If the filter leaves the typed text unchanged, nothing is rewritten. This is also what
        // stops the loop when the corrected text raises TextChanged again.
        if (filtered == e.NewTextValue) { return; }
        // The correction is deferred to the dispatcher instead of setting Text inside the handler
        // that Text just raised. At run time the filter is applied again to the current
        // entry.Text, because the user may have typed more in between.
        entry.Dispatcher.Dispatch(() =>
        {
            var t = f.Filter(entry.Text);
            if (t == entry.Text) { return; }
            entry.Text = t;
            // Puts the cursor at the end; otherwise, after the text is replaced, it could land
            // mid-string or be out of range for the shorter result.
            entry.CursorPosition = t.Length;
        });
    }

    private void OnColorTapped(object sender, TappedEventArgs e)
    {
        if (sender is View v && v.BindingContext is ColorChoice c)
        {
            // The tapped swatch's BindingContext is the ColorChoice itself, so the command gets
            // the item and not an index.
            vm.PickColorCommand.Execute(c);
        }
    }

    private void OnIconTapped(object sender, TappedEventArgs e)
    {
        if (sender is View v && v.BindingContext is IconChoice c)
        {
            vm.PickIconCommand.Execute(c);
        }
    }

    /// <summary>
    /// Builds one field card; bindings use relative paths, so the caller must set the card's
    /// BindingContext to a FieldEdit.
    /// </summary>
    protected View BuildFieldRowView()
    {
        // Layout is three Auto rows by five columns. Row 0 holds the label (columns 0 to 3) and
        // the menu (column 4). Row 1 holds the entry, then reveal, generate or QR, and date. Row 2
        // holds the hints across all columns.
        var row = new Border { Style = (Style)LookupResource("Card"), Padding = new Thickness(16, 8, 4, 4) };
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto))
        };

        var labelRow = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
        Grid.SetColumnSpan(labelRow, 4);
        var typeIcon = new Label { Style = (Style)LookupResource("Glyph"), FontSize = 16 };
        typeIcon.SetBinding(Label.TextProperty, nameof(FieldEdit.TypeIcon));
        typeIcon.SetAppThemeColor(Label.TextColorProperty, (Color)LookupResource("PrimaryLight"), (Color)LookupResource("PrimaryDark"));
        labelRow.Children.Add(typeIcon);
        var labelText = new Label { FontFamily = "OpenSansSemibold", FontSize = 13, VerticalOptions = LayoutOptions.Center };
        labelText.SetBinding(Label.TextProperty, static (FieldEdit f) => f.Label);
        labelText.SetAppThemeColor(Label.TextColorProperty, (Color)LookupResource("PrimaryLight"), (Color)LookupResource("PrimaryDark"));
        labelRow.Children.Add(labelText);
        grid.Children.Add(labelRow);

        var menuButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = Icons.More };
        Grid.SetColumn(menuButton, 4);
        menuButton.SetBinding(Button.CommandProperty, nameof(FieldEdit.MenuCommand));
        grid.Children.Add(menuButton);

        // Password masking, keyboard and length limit all come from the field, so this one entry
        // serves plain, secret, TOTP and date fields alike.
        var entry = new Entry();
        Grid.SetRow(entry, 1);
        entry.SetBinding(Entry.TextProperty, nameof(FieldEdit.Value));
        entry.SetBinding(Entry.PlaceholderProperty, nameof(FieldEdit.Placeholder));
        entry.SetBinding(Entry.KeyboardProperty, nameof(FieldEdit.Keyboard));
        entry.SetBinding(InputView.MaxLengthProperty, nameof(FieldEdit.MaxLength));
        entry.SetBinding(Entry.IsPasswordProperty, nameof(FieldEdit.IsPassword));
        entry.TextChanged += OnEntryTextChanged;
        grid.Children.Add(entry);

        var revealButton = new Button { Style = (Style)LookupResource("IconButtonMuted") };
        Grid.SetRow(revealButton, 1);
        Grid.SetColumn(revealButton, 1);
        revealButton.SetBinding(Button.TextProperty, static (FieldEdit f) => f.RevealIcon);
        revealButton.SetBinding(Button.CommandProperty, nameof(FieldEdit.RevealCommand));
        revealButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.IsSecret);
        grid.Children.Add(revealButton);

        var generateButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = Icons.Casino };
        Grid.SetRow(generateButton, 1);
        Grid.SetColumn(generateButton, 2);
        generateButton.SetBinding(Button.CommandProperty, nameof(FieldEdit.GenerateCommand));
        generateButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.CanGenerate);
        grid.Children.Add(generateButton);

        // Shares column 2 with the generate button; their IsVisible bindings decide which one
        // shows in that cell.
        var qrButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = Icons.QrCode };
        Grid.SetRow(qrButton, 1);
        Grid.SetColumn(qrButton, 2);
        qrButton.SetBinding(Button.CommandProperty, nameof(FieldEdit.ReadQrCommand));
        qrButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.IsTotp);
        grid.Children.Add(qrButton);

        var pickDateButton = new Button { Style = (Style)LookupResource("IconButtonMuted"), Text = Icons.Calendar };
        Grid.SetRow(pickDateButton, 1);
        Grid.SetColumn(pickDateButton, 3);
        pickDateButton.SetBinding(Button.CommandProperty, nameof(FieldEdit.PickDateCommand));
        pickDateButton.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.IsDate);
        grid.Children.Add(pickDateButton);

        // The whole block is hidden by HasHints, and each label inside it also has its own flag; a
        // hint shows only when both are true.
        var hints = new VerticalStackLayout { Margin = new Thickness(4, 0, 12, 6), Spacing = 4 };
        Grid.SetRow(hints, 2);
        Grid.SetColumnSpan(hints, 5);
        hints.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.HasHints);
        var commonHint = new Label { FontSize = 13 };
        commonHint.TextColor = (Color)LookupResource("Danger");
        // Fixed warning text shown when IsCommon is true: the password is a popular one and is not
        // recommended.
        commonHint.Text = "Популярный пароль - не рекомендуется к использованию";
        commonHint.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.IsCommon);
        hints.Children.Add(commonHint);

        var totpErrorHint = new Label { FontSize = 13 };
        totpErrorHint.TextColor = (Color)LookupResource("Danger");
        totpErrorHint.Text = "Не похоже на ключ 2FA: нужны буквы A-Z и цифры 2-7 или ссылка otpauth://";
        totpErrorHint.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.TotpError);
        hints.Children.Add(totpErrorHint);

        var totpInfoHint = new Label { FontSize = 13 };
        totpInfoHint.TextColor = (Color)LookupResource("Success");
        // Unlike the two hints above, this text comes from the field, so it can report what was
        // parsed from the key.
        totpInfoHint.SetBinding(Label.TextProperty, static (FieldEdit f) => f.TotpInfo);
        totpInfoHint.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.HasTotpInfo);
        hints.Children.Add(totpInfoHint);

        // Explains that the key can be pasted or read from a QR image, and warns that keeping the
        // password and its 2FA code in one vault weakens the second factor. It is shown for every
        // TOTP field, not only when there is an error.
        var totpExplanation = new Label { Style = (Style)LookupResource("Caption"), Text = "Ключ можно вставить или прочитать из картинки с QR-кодом (кнопка справа). Помните: пароль и код 2FA в одном хранилище - если хранилище откроют, второй фактор не защитит." };
        totpExplanation.SetBinding(VisualElement.IsVisibleProperty, static (FieldEdit f) => f.IsTotp);
        hints.Children.Add(totpExplanation);
        grid.Children.Add(hints);

        row.Content = grid;
        return row;
    }

    /// <summary>
    /// Page resources are checked first, so a page key shadows an application key of the same name.
    /// If neither has the key, the result is null and the caller's cast gives a null style or
    /// color.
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
    /// Multi-line variant of a field card. Its bindings use string paths that are resolved at run
    /// time, while BuildFieldRowView partly uses typed lambda bindings.
    /// </summary>
    private View CreateFieldCard()
    {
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
        // SetAppTheme takes untyped values here, while BuildFieldRowView uses SetAppThemeColor
        // with Color casts; both pick the light or dark value from the current theme.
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
        revealButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSecret"));
        grid.Children.Add(revealButton);

        var menuButton = new Button
        {
            Style = (Style)LookupResource("IconButtonMuted"),
            Text = Icons.More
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
        // The Not converter inverts IsPassword, so the editor and the mask below are shown for
        // opposite values of the flag and share the same cell.
        valueEditor.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPassword", converter: (IValueConverter)LookupResource("Not")));
        grid.Children.Add(valueEditor);

        // The mask is always eight bullets, whatever the value's length, so it does not reveal the
        // secret's size. The only unmasking control is the reveal button.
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
