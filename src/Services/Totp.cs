using System.Security.Cryptography;
using System.Text;

namespace Elbelio.Services;

/// <summary>
/// TOTP по RFC 6238 поверх HMAC. Ссылка otpauth:// даёт имя и свои параметры,
/// короткий секрет без ссылки берётся с параметрами по умолчанию.
/// </summary>
public class TotpSpec
{
    public byte[] Key { get; init; } = [];
    public string Algorithm { get; init; } = "SHA1";
    public int Digits { get; init; } = 6;
    public int Period { get; init; } = 30;
    public string Issuer { get; init; } = "";
    public string Account { get; init; } = "";
}

public static class Totp
{
    /// <summary>
    /// Returns null for empty text, undecodable Base32, a link whose host is not totp, a missing
    /// secret, an unsupported algorithm, digits outside 6–8, or a period outside 1–300 seconds.
    /// </summary>
    public static TotpSpec? Parse(string text)
    {
        var t = (text ?? "").Trim();
        if (t == "") return null;
        if (!t.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            var bare = Base32(t);
            // A bare secret keeps the TotpSpec defaults; Base32 made only of separators gives an
            // empty array, which is rejected here.
            return bare is { Length: > 0 } ? new TotpSpec { Key = bare } : null;
        }
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri) || !uri.Host.Equals("totp", StringComparison.OrdinalIgnoreCase)) return null;
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = part.IndexOf('=');
            // Plus signs become spaces before percent-decoding; parameter names match
            // case-insensitively, and a repeated name keeps its last value.
            if (i > 0) q[part[..i]] = Uri.UnescapeDataString(part[(i + 1)..].Replace('+', ' '));
        }
        if (!q.TryGetValue("secret", out var s)) return null;
        var key = Base32(s);
        if (key is not { Length: > 0 }) return null;
        var algorithm = q.TryGetValue("algorithm", out var a) ? a.ToUpperInvariant() : "SHA1";
        if (algorithm is not ("SHA1" or "SHA256" or "SHA512")) return null;
        var digits = q.TryGetValue("digits", out var d) && int.TryParse(d, out var di) ? di : 6;
        var period = q.TryGetValue("period", out var p) && int.TryParse(p, out var pe) ? pe : 30;
        // A non-numeric digits or period value falls back to its default rather than failing; only
        // numbers out of range are rejected.
        if (digits is < 6 or > 8 || period is < 1 or > 300) return null;
        var name = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        var colon = name.IndexOf(':');
        // A label of the form "Issuer:account" supplies the issuer only when no issuer parameter
        // exists; the path "/Example:alice" gives the issuer Example and the account alice.
        var issuer = q.TryGetValue("issuer", out var iss) ? iss : colon > 0 ? name[..colon] : "";
        var account = colon >= 0 ? name[(colon + 1)..].Trim() : name;
        return new TotpSpec { Key = key, Algorithm = algorithm, Digits = digits, Period = period, Issuer = issuer, Account = account };
    }

    public static bool IsValid(string text) => Parse(text) != null;

    public static string Code(TotpSpec spec, DateTimeOffset now)
    {
        // The counter is the number of whole periods since the Unix epoch, as 8 bytes, reversed to
        // big-endian on little-endian machines; at 95 seconds with a 30-second period it is 3.
        var counter = BitConverter.GetBytes((ulong)(now.ToUnixTimeSeconds() / spec.Period));
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = spec.Algorithm switch
        {
            "SHA256" => HMACSHA256.HashData(spec.Key, counter),
            "SHA512" => HMACSHA512.HashData(spec.Key, counter),
            _ => HMACSHA1.HashData(spec.Key, counter),
        };
        // The low 4 bits of the last byte pick an offset from 0 to 15, and the four bytes from
        // there form a 31-bit number with the top bit masked; SHA1's 20-byte hash still covers
        // offset+3 ≤ 18.
        var offset = hash[^1] & 0x0F;
        var binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        var modulo = 1;
        // Builds 10^Digits, at most 10^8, which fits in an int; with 6 digits the modulo is
        // 1000000, and a remainder of 42 is padded to "000042".
        for (var i = 0; i < spec.Digits; i++) modulo *= 10;
        return (binary % modulo).ToString().PadLeft(spec.Digits, '0');
    }

    /// <summary>
    /// At 95 seconds with a 30-second period, 95 % 30 = 5, so 25 seconds remain; the result is
    /// always between 1 and Period.
    /// </summary>
    public static int SecondsLeft(TotpSpec spec, DateTimeOffset now) => spec.Period - (int)(now.ToUnixTimeSeconds() % spec.Period);

    /// <summary>Код пополам через пробел, если в нём не меньше шести цифр.</summary>
    public static string Group(string code) => code.Length < 6 ? code : code[..(code.Length / 2)] + " " + code[(code.Length / 2)..];

    /// <summary>
    /// Decodes Base32 case-insensitively, skipping spaces, dashes and padding, and returns null for
    /// any other character outside the alphabet. Each character adds 5 bits; once 8 or more are
    /// buffered, the top 8 become a byte and are masked off, and fewer than 8 leftover bits at the
    /// end are dropped.
    /// </summary>
    private static byte[]? Base32(string text)
    {
        var bytes = new List<byte>();
        var buffer = 0; var bits = 0;
        foreach (var c in text.ToUpperInvariant())
        {
            if (c is ' ' or '-' or '=') continue;
            var value = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits < 8) continue;
            bits -= 8;
            bytes.Add((byte)(buffer >> bits));
            buffer &= (1 << bits) - 1;
        }
        return bytes.ToArray();
    }
}
