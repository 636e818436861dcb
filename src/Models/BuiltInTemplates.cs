/*
 * Defines the fixed set of item templates shipped with the app, each with a stable id, a display
 * name, an icon, an accent color and an ordered list of labeled, typed fields. IsBuiltIn checks an
 * id against the eight id constants. All builds every template once, through the Make and F
 * helpers. Colors is a separate palette of hex strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elbelio.Models;

public static class BuiltInTemplates
{
    /// <summary>
    /// These values are what IsBuiltIn matches, so changing one stops it matching ids compared
    /// under the old value.
    /// </summary>
    public const string LoginId = "login";
    public const string Login2faId = "login2fa";
    public const string RemoteId = "remote";
    public const string CardId = "card";
    public const string WifiId = "wifi";
    public const string DocumentId = "document";
    public const string DiaryId = "diary";
    public const string NoteId = "note";

    /// <summary>
    /// Compares against constant patterns, so the match is ordinal and case-sensitive: "Login" is
    /// not built-in. A null id matches no pattern and gives false rather than throwing.
    /// </summary>
    public static bool IsBuiltIn(string id) =>
        id is LoginId or DiaryId or Login2faId or DocumentId or RemoteId or CardId or WifiId or NoteId;

    /// <summary>
    /// Built once, when the class is first used. Field order inside each Make call is the order of
    /// the template's Fields. The note template passes no fields, so its Fields is an empty list,
    /// not null.
    /// </summary>
    public static readonly IReadOnlyList<ItemTemplate> All = new[]
    {
        Make(LoginId, "Логин и пароль", Icons.Key, "#4F46E5",
            F("Логин", FieldType.Text),
            F("Пароль", FieldType.Password),
            F("Сайт", FieldType.Url)),
        Make(Login2faId, "Логин, пароль и 2FA", Icons.PhonelinkLock, "#7C3AED",
            F("Логин", FieldType.Text),
            F("Пароль", FieldType.Password),
            F("Код 2FA", FieldType.Totp),
            F("Сайт", FieldType.Url)),
        Make(RemoteId, "Удаленный доступ", Icons.Dns, "#0EA5E9",
            F("Протокол", FieldType.Choice, "RDP", "SSH", "VPN", "AnyDesk", "RustDesk", "TeamViewer", "FTP / SFTP", "Web", "Другое"),
            F("Адрес", FieldType.Host),
            F("Порт", FieldType.Port),
            F("Логин", FieldType.Text),
            F("Пароль", FieldType.Password),
            F("Домен", FieldType.Text)),
        Make(CardId, "Банковская карта", Icons.CreditCard, "#059669",
            F("Номер карты", FieldType.Card),
            F("Владелец", FieldType.Text),
            F("Срок действия", FieldType.Expiry),
            F("CVV / CVC", FieldType.Cvv),
            F("PIN-код", FieldType.Pin),
            F("Банк", FieldType.Text),
            F("Телефон банка", FieldType.Phone)),
        Make(WifiId, "Wi-Fi", Icons.Wifi, "#F59E0B",
            F("Имя сети", FieldType.Text),
            F("Пароль", FieldType.Password),
            F("Защита", FieldType.Choice, "WPA2", "WPA3", "WPA/WPA2", "WEP", "Открытая")),
        Make(DocumentId, "Документ", Icons.Badge, "#8B5CF6",
            F("Вид документа", FieldType.Choice, "Паспорт РФ", "Загранпаспорт", "Водительское удостоверение", "СНИЛС", "ИНН", "Полис ОМС", "Другое"),
            F("Серия и номер", FieldType.Text),
            F("ФИО", FieldType.Text),
            F("Дата рождения", FieldType.Date),
            F("Кем выдан", FieldType.Multiline),
            F("Дата выдачи", FieldType.Date),
            F("Код подразделения", FieldType.Text),
            F("Действителен до", FieldType.ValidUntil)),
        Make(DiaryId, "Дневник", Icons.Calendar, "#14B8A6",
            F("Дата", FieldType.Date),
            F("Текст", FieldType.Multiline)),
        Make(NoteId, "Заметка", Icons.Note, "#64748B"),
    };

    /// <summary>
    /// Hex strings in #RRGGBB form, kept apart from the colors passed to Make in All.
    /// </summary>
    public static readonly string[] Colors = { "#4F46E5", "#7C3AED", "#EC4899", "#EF4444", "#F97316", "#F59E0B", "#84CC16", "#10B981", "#059669", "#14B8A6", "#0EA5E9", "#3B82F6", "#64748B", "#78716C" };

    /// <summary>
    /// Copies the params array into a new List, so each template owns its own Fields list. With no
    /// fields passed, params yields an empty array and Fields becomes an empty list.
    /// </summary>
    private static ItemTemplate Make(string id, string name, string icon, string color, params TemplateField[] fields) =>
        new() { Id = id, Name = name, Icon = icon, Color = color, Fields = fields.ToList() };

    /// <summary>
    /// Options is null, not an empty list, when no options are given. F("Логин", FieldType.Text)
    /// gets null, while the remote protocol Choice field gets a nine-item list.
    /// </summary>
    private static TemplateField F(string label, FieldType type, params string[] options) =>
        new() { Label = label, Type = type, Options = options.Length > 0 ? options.ToList() : null };
}
