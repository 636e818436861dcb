using Microsoft.Maui.Controls;
using Elbelio.ViewModels;
using WFrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using WVisualStateManager = Microsoft.UI.Xaml.VisualStateManager;

namespace Elbelio.Views;

[global::Microsoft.Maui.Controls.Xaml.XamlCompilation(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public partial class EditPage : ContentPage
{
    // Linha de campo secreto: revelar, menu, valor, ícone e rótulo
    static DataTemplate CreateSecretFieldTemplate(IValueConverter? passwordConverter) => new(() =>
    {
        var reveal = new Button();
        reveal.SetBinding(Button.TextProperty, new Binding(nameof(FieldEdit.RevealIcon)));
        reveal.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.RevealCommand)));
        reveal.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(FieldEdit.IsSecret)));

        var menu = new Button();
        menu.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.MenuCommand)));

        var value = new Entry();
        value.SetBinding(Entry.TextProperty, new Binding(nameof(FieldEdit.Value), BindingMode.TwoWay));
        // Text prediction follows IsPassword through the converter, so a password field does not
        // offer suggestions from its value.
        value.SetBinding(InputView.IsTextPredictionEnabledProperty, new Binding(nameof(FieldEdit.IsPassword), converter: passwordConverter));
        // IsPassword masks the value directly, while the reveal button shows only for secret
        // fields.
        value.SetBinding(Entry.IsPasswordProperty, new Binding(nameof(FieldEdit.IsPassword)));

        var icon = new Label();
        icon.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.TypeIcon)));

        var label = new Entry();
        label.SetBinding(Entry.TextProperty, new Binding(nameof(FieldEdit.Label), BindingMode.TwoWay));

        // The reveal button goes into the action column, so secret rows are the only ones with
        // four visible parts plus the menu.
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

        // Check rows have no action, so column 3 stays empty and the menu keeps the same position
        // as in other rows.
        return CreateFieldRow(icon, label, check, null, menu);
    });

    // Linha de campo de escolha
    static DataTemplate CreateChoiceFieldTemplate() => new(() =>
    {
        var menu = new Button();
        menu.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.MenuCommand)));

        var picker = new Picker();
        picker.SetBinding(Picker.ItemsSourceProperty, new Binding(nameof(FieldEdit.Options)));
        // The chosen value binds both ways to ChoiceValue, so it must match one of the Options
        // items to show as selected.
        picker.SetBinding(Picker.SelectedItemProperty, new Binding(nameof(FieldEdit.ChoiceValue), BindingMode.TwoWay));

        var icon = new Label();
        icon.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.TypeIcon)));

        var label = new Entry();
        label.SetBinding(Entry.TextProperty, new Binding(nameof(FieldEdit.Label), BindingMode.TwoWay));

        return CreateFieldRow(icon, label, picker, null, menu);
    });

    // Linha de informação do tipo e das opções
    static View CreateOptionsInfo(IValueConverter? optionsConverter)
    {
        var typeInfo = new Label();
        typeInfo.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.TypeInfo)));

        var options = new Label();
        options.SetBinding(Label.TextProperty, new Binding(nameof(FieldEdit.OptionsText)));
        // The options label hides through the converter based on OptionsText, so it disappears
        // when there are no options to show.
        options.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(FieldEdit.OptionsText), converter: optionsConverter));

        var menu = new Button();
        menu.SetBinding(Button.CommandProperty, new Binding(nameof(FieldEdit.MenuCommand)));

        return new HorizontalStackLayout { Children = { typeInfo, options, menu } };
    }

    // Cabeçalho: cancelar, título e mais opções
    static View CreateHeader()
    {
        var cancel = new Button();
        cancel.SetBinding(Button.CommandProperty, new Binding(nameof(EditViewModel.CancelCommand)));

        var title = new Entry();
        title.SetBinding(Entry.TextProperty, new Binding(nameof(EditViewModel.PageTitle), BindingMode.TwoWay));

        var more = new Button();
        more.SetBinding(Button.CommandProperty, new Binding(nameof(EditViewModel.MoreCommand)));

        // The title takes the star column so the cancel and more buttons keep their natural size
        // at the edges.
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
        grid.Add(title, 1);
        grid.Add(more, 2);
        return grid;
    }

    /// <summary>
    /// All rows share this five-column layout of icon, label, value, action and menu, so fields of
    /// different types line up.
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
        grid.Add(value, 2);
        // A null action leaves column 3 empty rather than shifting the menu left.
        if (action != null)
            grid.Add(action, 3);
        grid.Add(menu, 4);
        return grid;
    }
}
