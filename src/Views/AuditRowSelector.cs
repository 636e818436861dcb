using Elbelio.ViewModels;

namespace Elbelio.Views;

/// <summary>Picks the row template: group rows vs entry rows.</summary>
public class AuditRowSelector : DataTemplateSelector
{
    /// <summary>
    /// Left unset, the selector returns null for that kind of row.
    /// </summary>
    public DataTemplate? Item { get; set; }
    public DataTemplate? Group { get; set; }

    protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
    {
        // Anything that is not an AuditRow, or is a row with IsGroup false, falls through to the
        // entry template.
        if (item is AuditRow row && row.IsGroup)
            return Group;
        return Item;
    }
}
