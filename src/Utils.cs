using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Elbelio.ViewModels;
using static Microsoft.Maui.Controls.VisualStateManager;

namespace Elbelio;
// -------------------- Converters --------------------

public sealed class Base32Converter : IValueConverter
{
    public static readonly Base32Converter Instance = new();
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value?.ToString()?.Normalize().ToUpperInvariant() ?? "";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value?.ToString()?.Normalize().ToUpperInvariant() ?? "";
    }
}

public sealed class HexConverter : IValueConverter
{
    public static readonly HexConverter Instance = new();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string s = (value?.ToString() ?? "").Normalize().ToUpperInvariant();
        // The text shown is the Base32 that Convert made of the 64 hex characters, so it is decoded
        // as Base32 back to that hex; any other text passes through, as in Convert.
        var key = Services.Totp.Parse(s)?.Key;
        return key is { Length: 32 } ? System.Convert.ToHexString(key) : s;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Aceita 64 hex chars → em Base32; ou se já estiver em Base32, retorna assim
        string s = (value?.ToString() ?? "").Normalize().ToUpperInvariant();

        // Only exactly 64 hex characters count as hex; any other text, including an empty string,
        // passes through unchanged.
        bool isHex = s.Length == 64 && s.All(Uri.IsHexDigit);
        if (!isHex) return s; // presume Base32 pronta (esse converter não deve ser usado aqui normalmente)
        var bytes = ElbelioStorage.HexToBytes(s);
        // The Base32 shown has no padding, so the display differs from a padded encoding of the
        // same bytes.
        return ElbelioStorage.B32NoPad(bytes);
    }
}

public static class Timeline
{
    public static DateTime GetNow() => DateTime.UtcNow;

    /// <summary>
    /// Unspecified values are taken as already UTC and not shifted, so a local time stored without
    /// a kind keeps its clock reading.
    /// </summary>
    public static DateTime Normalize(DateTime dt)
    {
        if (dt.Kind == DateTimeKind.Utc) return dt;
        if (dt.Kind == DateTimeKind.Local) return dt.ToUniversalTime();
        // Unspecified: interpreta já como UTC
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }
}

public class ElbelioSettings
{
    public string AuthType { get; set; } = AuthenticationService.LocalPassword; // se quiser padrão
    public string Theme { get; set; } = ThemeService.System;
    public string MotTheme { get; set; } = MotivationalService.Hide;
    public bool VeryLongPassword { get; set; }
    public SortOptions SortOption { get; set; } = SortOptions.Updateddes;

    /// <summary>
    /// Seconds of idle time before the vault locks; the default 180 is three minutes.
    /// </summary>
    public int AutoLockSeconds { get; set; } = 180;     // default
    public bool ClipboardClear { get; set; } = true;  // default true
    public int ClipboardClearSeconds { get; set; } = 30; // default 30s (alvo)
    /// <summary>
    /// The setter is private, so only MarkStaleSecretsForMigration can change this value, and it
    /// can only set it to zero.
    /// </summary>
    public int MaxBackupBeforeStale { get; private set; } = 30;

    // --- Clipboard: Excluir do histórico do Windows (Win+V) ---
    // Default: DESLIGADO (preserva comportamento atual)
    public bool ClipboardExcludeFromHistory { get; set; } = false;

    public string? LastClonedRepoUrl { get; set; }
    public string? LastClonedRepoName { get; set; }

    /// <summary>
    /// Unknown auth types fall back to the local password, and any theme other than Light or Dark
    /// becomes System.
    /// </summary>
    public void NormalizeAllValues()
    {
        if (!AuthenticationService.AuthMethods.Contains(AuthType))
            AuthType = AuthenticationService.LocalPassword;

        if (Theme != ThemeService.Light && Theme != ThemeService.Dark)
            Theme = ThemeService.System;
    }
    public void MarkStaleSecretsForMigration() => MaxBackupBeforeStale = 0;
}

// -------------------- Settings values --------------------

public static class AuthenticationService
{
    public const string LocalPassword = "LocalPassword";
    public static readonly string[] AuthMethods = [LocalPassword];
}

public static class ThemeService
{
    public const string System = "System";
    public const string Light = "Light";
    public const string Dark = "Dark";
}

public static class MotivationalService
{
    public const string Hide = "Hide";
}

public static class ElbelioStorage
{
    public static byte[] HexToBytes(string hex) => Convert.FromHexString(hex);

    /// <summary>Base32 (RFC 4648) without the trailing '=' padding.</summary>
    public static string B32NoPad(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new System.Text.StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(alphabet[(buffer >> bits) & 31]);
            }
        }
        // The last group is padded with zero bits on the right.
        if (bits > 0) sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
