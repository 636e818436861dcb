/*
 * Maps each FieldType to a display name, icon, placeholder and on-screen keyboard, and decides how
 * field input is shaped. Filter chains the other methods: it asks Mask for a mask (a user mask in
 * FieldFormat beats the type's built-in one), then either runs the digits through ApplyMask or,
 * with only DigitsOnly set, strips non-digits, and finally cuts the result to MaxLength. IsSecret
 * and IsSensitive combine the type with the format's Hidden flag. FormatText renders a FieldFormat
 * as a short Russian summary.
 */
using System.Linq;
using System.Text;

namespace Elbelio.Models;

public static class FieldTypes
{
    /// <summary>
    /// Enum.GetValues returns the values in ascending numeric order and is evaluated once, at type
    /// initialization.
    /// </summary>
    public static readonly FieldType[] All = Enum.GetValues<FieldType>();

    /// <summary>
    /// Unlisted values fall back to ToString, so a new FieldType shows its identifier until it is
    /// added here.
    /// </summary>
    public static string Name(FieldType t) => t switch
    {
        FieldType.Text => "Текст",
        FieldType.Multiline => "Многострочный текст",
        FieldType.Password => "Пароль",
        FieldType.Pin => "PIN / секретный код",
        FieldType.Number => "Число",
        FieldType.Date => "Дата",
        FieldType.ValidUntil => "Срок действия (дата)",
        FieldType.Phone => "Телефон",
        FieldType.Email => "E-mail",
        FieldType.Url => "Сайт (URL)",
        FieldType.Host => "IP-адрес / хост",
        FieldType.Card => "Номер карты",
        FieldType.Expiry => "Срок карты (ММ/ГГ)",
        FieldType.Choice => "Список выбора",
        FieldType.Cvv => "CVV / CVC",
        FieldType.SecretText => "Секретный текст",
        FieldType.Snils => "СНИЛС",
        FieldType.Inn => "ИНН",
        FieldType.Port => "Порт",
        FieldType.Check => "Флажок (да/нет)",
        FieldType.Totp => "Код 2FA (TOTP)",
        _ => t.ToString(),
    };

    /// <summary>
    /// Unlisted types get the plain-text icon. Expiry shares the calendar icon with Date.
    /// </summary>
    public static string Icon(FieldType t) => t switch
    {
        FieldType.Text => Icons.ShortText,
        FieldType.Multiline => Icons.Subject,
        FieldType.Password => Icons.Password,
        FieldType.Pin => Icons.Pin,
        FieldType.Number => Icons.Numbers,
        FieldType.Date => Icons.Calendar,
        FieldType.ValidUntil => Icons.EventBusy,
        FieldType.Phone => Icons.Call,
        FieldType.Email => Icons.Mail,
        FieldType.Url => Icons.Language,
        FieldType.Host => Icons.Lan,
        FieldType.Card => Icons.CreditCard,
        FieldType.Expiry => Icons.Calendar,
        FieldType.Choice => Icons.List,
        FieldType.Cvv => Icons.CreditScore,
        FieldType.SecretText => Icons.EnhancedEncryption,
        FieldType.Snils => Icons.Badge,
        FieldType.Inn => Icons.AssignmentInd,
        FieldType.Port => Icons.SettingsEthernet,
        FieldType.Check => Icons.CheckBox,
        FieldType.Totp => Icons.PhonelinkLock,
        _ => Icons.ShortText,
    };

    /// <summary>
    /// A check on the type alone. Card is not secret here, but IsSensitive counts it.
    /// </summary>
    public static bool IsSecret(FieldType t) => t is FieldType.Password or FieldType.Pin or FieldType.Cvv or FieldType.SecretText or FieldType.Totp;

    /// <summary>Защищено ли поле: тип с признаком пароля или выбор пользователя прятать ввод.</summary>
    public static bool IsSecret(FieldType t, FieldFormat? f) => IsSecret(t) || f?.Hidden == true;

    /// <summary>
    /// A Card field with no format gives IsSecret false but IsSensitive true. A Text field whose
    /// format has Hidden set is both.
    /// </summary>
    public static bool IsSensitive(FieldType t, FieldFormat? f = null) => IsSecret(t, f) || t == FieldType.Card;

    public static bool IsMultiline(FieldType t) => t is FieldType.Multiline or FieldType.SecretText;

    /// <summary>Маску, ограничение длины и цифровой ввод можно задать любому текстовому полю, не только числовому.</summary>
    public static bool CanFormat(FieldType t) => t is FieldType.Text or FieldType.Password or FieldType.Pin or FieldType.Number
        or FieldType.Phone or FieldType.Email or FieldType.Url or FieldType.Host;

    public static string CheckedText(bool on) => on ? "Да" : "Нет";

    /// <summary>
    /// A format with DigitsOnly or a non-empty mask forces the numeric keyboard ahead of the type,
    /// so a Text field masked "000-000" gets Numeric. Only the user mask is checked here; types
    /// with built-in masks are covered by the switch arms.
    /// </summary>
    public static Microsoft.Maui.Keyboard Keyboard(FieldType t, FieldFormat? f = null) =>
        f?.DigitsOnly == true || !string.IsNullOrEmpty(f?.Mask) ? Microsoft.Maui.Keyboard.Numeric
        : t switch
        {
            FieldType.Pin or FieldType.Number or FieldType.Cvv or FieldType.Inn or FieldType.Port => Microsoft.Maui.Keyboard.Numeric,
            FieldType.Date or FieldType.ValidUntil or FieldType.Phone or FieldType.Card or FieldType.Expiry or FieldType.Snils => Microsoft.Maui.Keyboard.Telephone,
            FieldType.Email => Microsoft.Maui.Keyboard.Email,
            FieldType.Url => Microsoft.Maui.Keyboard.Url,
            _ => Microsoft.Maui.Keyboard.Plain,
        };

    /// <summary>Маска ввода для типа, если она задана. Формат, заданный пользователем, важнее встроенной маски типа.</summary>
    public static string? Mask(FieldType t, FieldFormat? f = null)
    {
        // A non-empty user mask wins even when the type has its own, so a Card field with mask
        // "0000" accepts only four digits.
        if (!string.IsNullOrEmpty(f?.Mask)) return f.Mask;
        // The card mask has 19 digit slots (four groups of four plus one of three). Types not
        // listed get null, meaning no masking.
        return t switch
        {
            FieldType.Date or FieldType.ValidUntil => "00.00.0000",
            FieldType.Expiry => "00/00",
            FieldType.Card => "0000 0000 0000 0000 000",
            FieldType.Cvv => "0000",
            FieldType.Snils => "000-000-000 00",
            FieldType.Inn => "000000000000",
            FieldType.Port => "00000",
            _ => null,
        };
    }

    /// <summary>Максимальная длина ввода в поле: ограничение формата, а без него длина не ограничена.</summary>
    public static int MaxLength(FieldFormat? f)
    {
        // A zero, negative or missing MaxLength all mean unlimited. int.MaxValue makes Filter's
        // length check always pass.
        return f?.MaxLength > 0 ? f.MaxLength.Value : int.MaxValue;
    }

    /// <summary>Приводит текст поля к выбранному формату: оставляет только разрешенные символы и вставляет разделители маски.</summary>
    public static string Filter(string? text, FieldType t, FieldFormat? f)
    {
        // Null is treated as empty, so Filter never returns null.
        string s = text ?? "";
        string? mask = Mask(t, f);
        // When a mask applies, DigitsOnly is not checked separately, because ApplyMask already
        // drops non-digits. For Expiry, "12/2025" gives digits "122025", and the mask "00/00"
        // turns them into "12/20".
        if (mask != null) s = ApplyMask(s, mask);
        else if (f?.DigitsOnly == true) s = new string(s.Where(char.IsDigit).ToArray());
        int max = MaxLength(f);
        // Truncation runs after masking, so MaxLength 4 on a Card field turns "1234 5678" into
        // "1234".
        return s.Length <= max ? s : s[..max];
    }

    public static string FormatText(FieldFormat? f)
    {
        // A null format, or one with no rules, yields an empty string.
        if (f == null || f.IsEmpty) return "";
        // Parts are added in a fixed order: mask, length, digits, hidden. MaxLength 10 plus
        // DigitsOnly gives "до 10 симв., только цифры".
        List<string> parts = new();
        if (!string.IsNullOrEmpty(f.Mask)) parts.Add("маска " + f.Mask);
        if (f.MaxLength is > 0) parts.Add($"до {f.MaxLength} симв.");
        if (f.DigitsOnly) parts.Add("только цифры");
        if (f.Hidden) parts.Add("скрыто");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Depends only on the type, never on a user format. Unlisted types get an empty placeholder.
    /// </summary>
    public static string Placeholder(FieldType t) => t switch
    {
        FieldType.Date or FieldType.ValidUntil => "ДД.ММ.ГГГГ",
        FieldType.Expiry => "ММ/ГГ",
        FieldType.Card => "0000 0000 0000 0000",
        FieldType.Cvv => "3-4 цифры",
        FieldType.Snils => "000-000-000 00",
        FieldType.Inn => "10 или 12 цифр",
        FieldType.Port => "1-65535",
        FieldType.Url => "https://",
        FieldType.Host => "192.168.1.10 или server.ru",
        FieldType.Email => "name@mail.ru",
        FieldType.Phone => "+7",
        FieldType.Totp => "Секрет или ссылка otpauth://",
        _ => "",
    };

    /// <summary>Подставляет цифры ввода в маску: 0 в маске принимает цифру, остальные символы вставляются сами.</summary>
    public static string ApplyMask(string? text, string mask)
    {
        // Every non-digit in the input, letters included, is discarded before mapping.
        string digits = new((text ?? "").Where(char.IsDigit).ToArray());
        StringBuilder sb = new();
        int i = 0;
        foreach (char c in mask)
        {
            // Stopping once the digits run out means no separator is appended after the last
            // digit: "123" with mask "000-000" gives "123", while "1234" gives "123-4".
            if (i >= digits.Length) break;
            // Digits beyond the mask's slots are dropped, because the loop ends with the mask. For
            // Port, "123456" becomes "12345".
            if (c == '0') sb.Append(digits[i++]);
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
