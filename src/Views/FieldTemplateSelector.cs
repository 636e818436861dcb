/*
 * Chooses which template shows a field edit row: template mode wins over everything, then
 * multiline field types, then choice or check, with the single-line template as the fallback.
 */
using Microsoft.Maui.Controls;
using Elbelio.Models;
using Elbelio.ViewModels;

namespace Elbelio.Views;

public class FieldTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Line { get; set; }
    public DataTemplate? Multi { get; set; }
    public DataTemplate? Choice { get; set; }
    public DataTemplate? Check { get; set; }
    public DataTemplate? Template { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        // A bound item that is not a FieldEdit throws InvalidCastException here.
        var f = (FieldEdit)item;
        if (f.IsTemplateMode) return Template!;
        if (FieldTypes.IsMultiline(f.Type)) return Multi!;
        // A template left unset yields null despite the null-forgiving operators.
        return f.Type switch { FieldType.Choice => Choice!, FieldType.Check => Check!, _ => Line! };
    }
}
