/*
 * Enumerates the kinds of field an entry can hold, from plain and secret text to numbers, dates,
 * contacts, card data and checkboxes.
 */
namespace Elbelio.Models;

public enum FieldType
{
    /// <summary>
    /// Text is the first member, so it has value zero and is the default.
    /// </summary>
    Text,
    Multiline,
    Password,
    Pin,
    Number,
    Date,
    ValidUntil,
    Phone,
    Email,
    Url,
    Host,
    Card,
    Expiry,
    Choice,
    Cvv,
    SecretText,
    Snils,
    Inn,
    Port,
    /// <summary>Булева галка.</summary>
    Check,
    /// <summary>2FA-код (TOTP, RFC 6238).</summary>
    Totp,
}
