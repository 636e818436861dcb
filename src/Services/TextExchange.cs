/*
 * Converts between vault contents and a plain-text format of bracketed path headers followed by
 * "label: value" lines. Decode turns raw bytes into a string, and Parse splits that string into
 * TextRecord objects. Import then walks the records inside one vault batch, creating folders along
 * each path, building an item with guessed field types, and skipping any item whose signature
 * already exists. Export writes the reverse: empty folders as bare headers, then items sorted by
 * path and title, with multi-line values indented so Parse joins them back onto the same field.
 */
using System.Text;
using Elbelio.Models;

namespace Elbelio.Services;

/// <summary>Запись из текста: путь папок, название и поля «подпись: значение» по порядку.</summary>
public record TextRecord(List<string> Path, string Title, List<(string, string)> Fields);

/// <summary>Итог приема текста.</summary>
public record TextImportResult(int Added, int Skipped, int FoldersCreated);

/// <summary>
/// Простой обмен текстом. Одна запись — заголовок вида [/папка/…/название/],
/// под ним поля «Подпись: значение». Папки — путь из записей через «/».
/// Вид поля угадывается по подписи и по виду данных.
/// </summary>
public static partial class TextExchange
{
    /// <summary>
    /// Tries strict UTF-8 first: throwOnInvalidBytes makes a malformed sequence raise an exception
    /// instead of producing replacement characters, and a leading BOM character is removed. Only if
    /// that throws is the data read as code page 1251, which needs the code-pages provider
    /// registered first.
    /// </summary>
    public static string Decode(byte[] data)
    {
        try { return new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251).GetString(data);
        }
    }

    /// <summary>
    /// Lowercase labels that BuildItem treats as notes rather than fields; each label is lowered
    /// with ToLowerInvariant before it is compared.
    /// </summary>
    private static readonly string[] NotesLabels = ["записка", "заметка", "примечание", "note", "notes"];
    /// <summary>
    /// Label that Parse gives to text before the first field and that Export uses to write notes;
    /// its lowercase form is in NotesLabels, so exported notes read back into Notes.
    /// </summary>
    private const string NotesLabel = "Записка";
    public static List<TextRecord> Parse(string text)
    {
        var result = new List<TextRecord>();
        TextRecord? current = null;
        // Normalises CRLF and lone CR to LF before splitting, so files with any line ending yield
        // the same lines.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            // Indentation is tested on the untrimmed line: two leading spaces or a tab mark a
            // continuation of the previous value.
            var continued = raw.StartsWith("  ") || raw.StartsWith('\t');
            var header = HeaderRegex().Match(line);
            // A header-shaped line starts a new record unless it is indented inside a record that
            // already has fields; then it is continuation text, so a value line "  [/a/]" written
            // by AppendField stays part of that value.
            if (header.Success && !(continued && current?.Fields.Count > 0))
            {
                // Splits the bracket content on '/', trimming and dropping empty segments;
                // "[/Work/Mail/Box/]" gives the path Work, Mail and the title Box.
                var path = header.Groups[1].Value.Split('/').Select(s => s.Trim()).Where(s => s != "").ToList();
                // A header with no non-empty segment, such as "[//]", clears the current record,
                // so the lines after it are dropped until the next header.
                if (path.Count == 0) { current = null; continue; }
                current = new TextRecord(path[..^1], path[^1], []);
                result.Add(current);
                continue;
            }
            // An indented blank line is an empty line inside the last value, as AppendField writes it.
            if (current is null || line == "" && !(continued && current.Fields.Count > 0)) continue;
            // The colon is searched in the raw line and the label trimmed afterwards; colon > 0
            // means a line starting with ':' is not read as a field.
            var colon = raw.IndexOf(':');
            if (!continued && colon > 0)
                current.Fields.Add((raw[..colon].Trim(), raw[(colon + 1)..].Trim()));
            else if (current.Fields.Count > 0)
            {
                // Строка с отступом или без двоеточия продолжает последнее
                // значение с новой строки.
                var (label, value) = current.Fields[^1];
                // Removes exactly one indent, a tab or two spaces, keeps any deeper indentation as
                // text, and trims only the end.
                var more = continued ? raw[(raw.StartsWith('\t') ? 1 : 2)..] : raw;
                current.Fields[^1] = (label, value + "\n" + more.TrimEnd());
            }
            // Строка без двоеточия до первого поля записи идёт в записку.
            else current.Fields.Add((NotesLabel, line.Trim()));
        }
        return result;
    }

    /// <summary>
    /// Adds parsed records to the vault and returns the counts of added items, duplicates skipped
    /// and folders created, the last being the change in vault.Folders.Count.
    /// </summary>
    public static TextImportResult Import(VaultService vault, List<TextRecord> records)
    {
        var added = 0; var skipped = 0; var foldersBefore = vault.Folders.Count;
        // Запись совпадает, когда те же папка, название, записка и пары
        // подпись→значение по порядку: так один текст можно принимать повторно.
        var known = vault.Items.Select(i => Signature(vault.PathText(i.FolderId), i)).ToHashSet();
        // All changes run inside one vault.Batch call; because known is a set, a record repeated
        // within the same input is skipped after its first copy is added.
        vault.Batch(() =>
        {
            foreach (var r in records)
            {
                var folderId = "";
                // Starting from the empty id as the root, each path segment is ensured under the
                // previous folder, so missing folders are created and existing ones reused.
                foreach (var name in r.Path) folderId = vault.EnsureFolder(folderId, name).Id;
                // A record without fields is taken as a folder: its title becomes one more folder
                // level, which is how Export's empty-folder headers come back.
                if (r.Fields.Count == 0) { vault.EnsureFolder(folderId, r.Title); continue; }
                var item = BuildItem(r, folderId);
                var key = Signature(vault.PathText(folderId), item);
                // HashSet.Add returns false when the signature is already present, whether from
                // the vault or from an earlier record in this import.
                if (!known.Add(key)) { skipped++; continue; }
                vault.SaveItem(item);
                added++;
            }
        });
        return new TextImportResult(added, skipped, vault.Folders.Count - foldersBefore);
    }

    /// <summary>
    /// Fields whose label is a notes label are joined with newlines into Notes, and empty ones are
    /// dropped; the rest become fields with a guessed type. The template is chosen by priority: any
    /// card field gives card, a host plus a password gives remote, a password alone gives login,
    /// and anything else gives note.
    /// </summary>
    private static VaultItem BuildItem(TextRecord r, string folderId)
    {
        var item = new VaultItem { Title = r.Title, FolderId = folderId };
        var notes = new List<string>();
        foreach (var (label, value) in r.Fields)
        {
            if (NotesLabels.Contains(label.ToLowerInvariant()))
            {
                if (value != "") notes.Add(value);
                continue;
            }
            item.Fields.Add(new VaultField { Label = label, Value = value, Type = Guess(label, value) });
        }
        item.Notes = string.Join("\n", notes);
        item.TemplateId = item.Fields.Any(f => f.Type == FieldType.Card) ? "card"
            : item.Fields.Any(f => f.Type == FieldType.Host) && item.Fields.Any(f => f.Type == FieldType.Password) ? "remote"
            : item.Fields.Any(f => f.Type == FieldType.Password) ? "login" : "note";
        return item;
    }

    /// <summary>Угадывает вид ячейки по подписи и по значению; в сомнении — обычный текст.</summary>
    private static FieldType Guess(string label, string value)
    {
        var l = label.ToLowerInvariant(); var v = value.Trim(); var digits = ItemInfo.Digits(v);
        // Order matters: a multi-line value is Multiline whatever its label, and the label checks
        // for secrets come before the value-shape checks, so a "Password" field holding an e-mail
        // address still becomes Password.
        if (v.Contains('\n')) return FieldType.Multiline;
        if (l.Contains("пароль") || l.Contains("password") || l.Contains("passwd")) return FieldType.Password;
        if (l.Contains("cvv") || l.Contains("cvc")) return FieldType.Cvv;
        if (l.Contains("pin") || l.Contains("пин")) return FieldType.Pin;
        if (l.Contains("снилс") && digits.Length == 11) return FieldType.Snils;
        // An INN label must be exactly "инн" or start with "инн ", and its value must have 10 or
        // 12 digits with the digit count equal to the trimmed value's length.
        if ((l == "инн" || l.StartsWith("инн ")) && digits.Length is 10 or 12 && digits.Length == v.Length) return FieldType.Inn;
        // A port label with a non-numeric value does not return here and falls through to the
        // later checks.
        if (l == "порт" || l == "port") { if (digits.Length is > 0 and <= 5 && digits.Length == v.Length) return FieldType.Port; }
        // A card needs 13 to 19 digits, with spaces and dashes allowed as separators: "4111 1111
        // 1111 1111" has 16 digits and 16 characters after spaces are removed, so it matches.
        if (l.Contains("карт") && digits.Length is >= 13 and <= 19 && digits.Length == v.Replace(" ", "").Replace("-", "").Length) return FieldType.Card;
        if (l.Contains("срок") && ExpiryRegex().IsMatch(v)) return FieldType.Expiry;
        // A dd.mm.yyyy value is ValidUntil when the label mentions a term or expiry, and a plain
        // Date otherwise; this runs after the Expiry check, so "срок" with "12/27" is already
        // Expiry.
        if (DateRegex().IsMatch(v)) return l.Contains("срок") || l.Contains("действ") || l.Contains("истека") ? FieldType.ValidUntil : FieldType.Date;
        if (l.Contains("почт") || l.Contains("mail") || EmailRegex().IsMatch(v)) return FieldType.Email;
        if (l.Contains("телефон") || l.Contains("phone")) return FieldType.Phone;
        if (l.Contains("сайт") || l.Contains("url") || v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return FieldType.Url;
        // IpRegex accepts four dot-separated groups of one to three digits with an optional :port,
        // without checking each group's range.
        if (l == "ip" || l.Contains("хост") || l.Contains("host") || IpRegex().IsMatch(v)) return FieldType.Host;
        return FieldType.Text;
    }

    /// <summary>
    /// Joins the lowercased folder path, the trimmed title, the trimmed notes and each trimmed
    /// label/value pair, using the control characters \x01 and \x02 as separators. Field order
    /// therefore matters, and only the path is compared without regard to case.
    /// </summary>
    private static string Signature(string path, VaultItem i) =>
        string.Join("\x01", new[] { path.ToLowerInvariant(), i.Title.Trim(), i.Notes.Trim() }
            .Concat(i.Fields.Select(f => f.Label.Trim() + "\x02" + f.Value.Trim())));

    #region Документ

    /// <summary>Весь список документом: пустые папки, записи по порядку, поля подряд строкой.</summary>
    public static string Export(VaultService vault)
    {
        var sb = new StringBuilder();
        // Empty folders are written first as bare headers sorted by full path, each segment passed
        // through Safe and followed by '/', so a folder b inside a gives "[/a/b/]".
        foreach (var f in vault.Folders.Where(f => vault.IsEmpty(f.Id)).OrderBy(f => string.Concat(vault.PathTo(f.Id).Select(x => Safe(x.Name) + "/"))))
            sb.Append("[/").Append(string.Concat(vault.PathTo(f.Id).Select(x => Safe(x.Name) + "/"))).Append("]\r\n\r\n");
        // Items are ordered by folder path and then by title; an item in the root gets an empty
        // path, so its header is "[/Title/]".
        foreach (var (path, item) in vault.Items.Select(i => (path: string.Concat(vault.PathTo(i.FolderId).Select(f => Safe(f.Name) + "/")), item: i)).OrderBy(x => x.path).ThenBy(x => x.item.Title))
        {
            // An empty title is written as a fixed placeholder, so the header never becomes
            // "[//]", which Parse would discard.
            sb.Append("[/").Append(path).Append(Safe(item.Title == "" ? "Без названия" : item.Title)).Append("/]\r\n");
            var any = 0;
            foreach (var f in item.Fields.Where(f => f.Value != "")) { AppendField(sb, f.Label, f.Value); any++; }
            // Notes are written when present and also when the item has no non-empty fields, so
            // each item keeps at least one field line and imports back as an item rather than a
            // folder.
            if (item.Notes != "" || any == 0) AppendField(sb, NotesLabel, item.Notes);
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private static void AppendField(StringBuilder sb, string label, string value)
    {
        // Одно значение сохраняющее строки — первая строка рядом с именем,
        // остальные с отступом, чтобы разбор их не резал.
        var lines = value.Replace("\r\n", "\n").Split('\n');
        // Colons are removed because Parse splits at the first colon, and line breaks are removed
        // to keep the label on one line; an empty result gets a default label.
        var name = label.Replace(":", "").Replace("\r", "").Replace("\n", " ").Trim();
        sb.Append(name == "" ? "Поле" : name).Append(": ").Append(lines[0]).Append("\r\n");
        // Each later line is indented by two spaces, which Parse strips again; an empty inner line
        // becomes "  ", which Parse keeps as an empty line in the value.
        foreach (var rest in lines.Skip(1)) sb.Append("  ").Append(rest).Append("\r\n");
    }

    /// <summary>
    /// Replaces '/' with a look-alike division slash so that a name cannot add path segments to a
    /// header, and flattens line breaks to spaces.
    /// </summary>
    private static string Safe(string name) => name.Replace('/', '∕').Replace("\r", "").Replace("\n", " ").Trim();

    /// <summary>
    /// Matches "[/" and "/]" around any content, allowing trailing whitespace; Parse passes the
    /// line already trimmed.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\[/(.*)/\]\s*$")]
    private static partial System.Text.RegularExpressions.Regex HeaderRegex();
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{1,3}(\.\d{1,3}){3}(:\d+)?$")]
    private static partial System.Text.RegularExpressions.Regex IpRegex();
    [System.Text.RegularExpressions.GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial System.Text.RegularExpressions.Regex EmailRegex();
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{2}\.\d{2}\.\d{4}$")]
    private static partial System.Text.RegularExpressions.Regex DateRegex();
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{2}/\d{2}$")]
    private static partial System.Text.RegularExpressions.Regex ExpiryRegex();
    #endregion
}
