namespace Elbelio.ViewModels;

/// <summary>
/// Kind of a navigation tree row: a special entry, a folder, or a record.
/// </summary>
public enum RowKind
{
    Special,    // спец-пункт
    Folder,     // папка
    Item,       // запись
}
