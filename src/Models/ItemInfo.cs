/*
 * Derives display text from a vault item's fields: a short subtitle, masked or grouped card
 * numbers, the payment brand, the nearest expiry and its wording, and a lookup by label or type.
 * Every method is static and only reads item.Fields; MaskCard, FormatCard and CardBrand first
 * reduce input to ASCII digits, so spaces and dashes never affect them.
 */
namespace Elbelio.Models;

using Elbelio.ViewModels;

// Зачем: подзаголовки записей, карты и сроки действия, общие для главной и шаблонов.
public static class ItemInfo
{
    // О чём запись вкратце - берётся из первого открытого поля.
    public static string Subtitle(VaultItem item, ItemTemplate template) // логин и тд.
    {
        // Collects at most two parts: blank, secret, multiline and check fields are skipped, and
        // the loop goes on past the first kept value only if it came from a Choice field, so
        // choice "Work" then text "alice" gives "Work · alice".
        var parts = new List<string>();
        foreach (var field in item.Fields)
        {
            if (FieldTypes.IsSecret(field.Type, field.Format) || FieldTypes.IsMultiline(field.Type) ||
                field.Type is FieldType.Check || string.IsNullOrWhiteSpace(field.Value))
                continue;
            parts.Add(field.Type is FieldType.Card ? MaskCard(field.Value) : field.Value.Trim());
            if (field.Type is FieldType.Choice && parts.Count < 2)
            {
                continue;
            }

            break;
        }

        return string.Join(" · ", parts);
    }

    // цифры из строки
    public static string Digits(string? s) => new(s?.Where(char.IsAsciiDigit).ToArray() ?? []);
    public static string MaskCard(string number)
    {
        var digits = Digits(number);
        // Fewer than four digits returns the input untouched; otherwise "4111 1111 1111 1234"
        // becomes "•••• 1234".
        return digits.Length < 4 ? number : "•••• " + digits[^4..];
    }

    // Номер по четыре цифры; без reveal видны только последние четыре, остальное точками.
    public static string FormatCard(string number, bool reveal)
    {
        string d = Digits(number);
        if (d.Length == 0)
        {
            return "•••• •••• •••• ••••";
        }

        if (!reveal && d.Length > 4)
        {
            d = new string('•', d.Length - 4) + d[^4..];
        }

        // (length + 3) / 4 rounds the group count up: 15 hidden digits become 11 dots plus the
        // last four, split into groups of 4, 4, 4 and 3 characters.
        return string.Join(" ", Enumerable.Range(0, (d.Length + 3) / 4)
            .Select(i => d.Substring(i * 4, Math.Min(4, d.Length - i * 4))));
    }

    // По первым цифрам определяет платёжную систему карты.
    public static string CardBrand(string number)
    {
        string d = Digits(number);
        if (d.Length < 2)
        {
            return "";
        }

        // int.Parse cannot fail because d holds only ASCII digits; four stays 0 below four digits,
        // so the four-digit ranges then never match.
        int two = int.Parse(d[..2]);
        int four = d.Length >= 4 ? int.Parse(d[..4]) : 0;
        if (four is >= 2200 and <= 2204)
        {
            return "МИР";
        }

        if (d[0] == '4')
        {
            return "VISA";
        }

        if (two is >= 51 and <= 55 || four is >= 2221 and <= 2720)
        {
            return "Mastercard";
        }

        if (two is 34 or 37)
        {
            return "AMEX";
        }

        if (two == 62)
        {
            return "UnionPay";
        }

        if (two == 35)
        {
            return "JCB";
        }

        // Pattern and binds tighter than or, so this matches 50 or 56 to 69; "6011…" gives two =
        // 60 and Maestro, while 62 was already taken by UnionPay.
        return two is 50 or >= 56 and <= 69 ? "Maestro" : "";
    }

    // Ближайший срок действия среди полей записи.
    // null - бессрочная, без таких полей, или дата не распозналась.
    // Пример: "31.08.2026" или "08/26".
    public static DateTime? ValidUntil(VaultItem item)
    {
        DateTime? until = null;
        foreach (var v in item.Fields)
        {
            string text = v.Value.Trim();
            DateTime? found = null;
            // Expiry needs exactly five characters with any separator at index 2: "08/26" gives
            // month 8, year 26 and 31.08.2026; an unparsed date or a month outside 1–12 leaves
            // found null.
            if (v.Type is FieldType.ValidUntil && DateTime.TryParseExact(
                        text, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var dt))
            {
                found = dt;
            }
            else if (v.Type is FieldType.Expiry && text.Length == 5 &&
                     int.TryParse(text[..2], out var month) && int.TryParse(text[3..], out var year) &&
                     month is >= 1 and <= 12)
            {
                // Срок действия карты - до конца указанного месяца включительно.
                found = new DateTime(2000 + year, month, 1).AddMonths(1).AddDays(-1);
            }

            if (found != null && (until == null || found < until))
            {
                until = found; // берём ближайший из всех найденных сроков.
            }
        }

        return until;
    }

    public static string ValidText(DateTime d)
    {
        // Subtracting .Date values counts whole calendar days regardless of time of day; 3 days
        // ahead gives "Истекает через 3 дня, …".
        int days = (d.Date - DateTime.Today).Days;
        if (days < 0)
        {
            return $"Срок истек {d:dd.MM.yyyy}";
        }

        if (days == 0)
        {
            return "Срок истекает сегодня";
        }

        return $"Истекает через {days} {MainViewModel.Plural(days, "день", "дня", "дней")}, {d:dd.MM.yyyy}";
    }

    public static bool IsCard(VaultItem item)
        => item.Fields.Any(f => f.Type == FieldType.Card);

    // Значение поля по части названия,
    // а если не нашлось - по типу.
    public static string Find(VaultItem item, FieldType? type, params string[] labels)
        => (item.Fields.FirstOrDefault(x => x.Value != "" && labels.Any(l => x.Label.Contains(l, StringComparison.CurrentCultureIgnoreCase)))
           ?? (type is null ? null : item.Fields.FirstOrDefault(x => x.Type == type.Value && x.Value != "")))?.Value ?? "";

}
