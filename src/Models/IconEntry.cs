namespace Elbelio.Models;

/// <summary>Иконка из MDL2 со словами для поиска.</summary>
public record IconEntry(int Code, string Name, string Words)
{
    /// <summary>Символ для отображения.</summary>
    public string Glyph => char.ConvertFromUtf32(Code);
}

/// <summary>
/// Title is the group heading, and Items are shown in array order.
/// </summary>
public record IconSection(string Title, IconEntry[] Items);
