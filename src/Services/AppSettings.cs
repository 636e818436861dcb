/*
 * Exposes app preferences as static properties over the MAUI default preferences store. Each
 * property is read and written under a key equal to its own name through nameof, so renaming a
 * property starts it over from its default. Each getter returns its stated default until a value
 * is set. ExpiringLimit, LastAnyBackup and FontScale are not stored; they are computed on each
 * read from stored settings.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Elbelio.Services;

public static class AppSettings
{
    private static IPreferences P => Preferences.Default;

    // секунды, через которые хранилище блокируется само
    public static int AutoLockSeconds
    {
        get => P.Get(nameof(AutoLockSeconds), 60);
        set => P.Set(nameof(AutoLockSeconds), value);
    }

    // через сколько секунд очищать буфер обмена после копирования
    public static int ClipboardSeconds
    {
        get => P.Get(nameof(ClipboardSeconds), 30);
        set => P.Set(nameof(ClipboardSeconds), value);
    }

    public static int RecentCount
    {
        get => P.Get(nameof(RecentCount), 10);
        set => P.Set(nameof(RecentCount), value);
    }

    // граница срока для записей с истекающим сроком: 1 — вчера,
    // 2 — через десять дней, иначе (по умолчанию) — через месяц
    public static int ExpiringMode
    {
        // The default 3 has no case of its own in ExpiringLimit, so it falls to the one-month
        // branch.
        get => P.Get(nameof(ExpiringMode), 3);
        set => P.Set(nameof(ExpiringMode), value);
    }

    /// <summary>
    /// Recomputed on every read from DateTime.Today, so the limit moves at midnight: mode 1 gives
    /// the previous midnight, mode 2 today's midnight plus ten days, and 0, 3 or any other value
    /// one month ahead.
    /// </summary>
    public static DateTime ExpiringLimit => ExpiringMode switch
    {
        1 => DateTime.Today.AddDays(-1),
        2 => DateTime.Today.AddDays(10),
        _ => DateTime.Today.AddMonths(1),
    };

    public static int AuditMonths
    {
        get => P.Get(nameof(AuditMonths), 12);
        set => P.Set(nameof(AuditMonths), value);
    }

    public static int PasswordCheckDays
    {
        get => P.Get(nameof(PasswordCheckDays), 14);
        set => P.Set(nameof(PasswordCheckDays), value);
    }

    public static DateTime LastPasswordEntry
    {
        // DateTime.MinValue is the never-set value, and any real entry compares later than it.
        get => P.Get(nameof(LastPasswordEntry), DateTime.MinValue);
        set => P.Set(nameof(LastPasswordEntry), value);
    }

    public static bool BlockScreenshots
    {
        get => P.Get(nameof(BlockScreenshots), true);
        set => P.Set(nameof(BlockScreenshots), value);
    }

    public static int Theme
    {
        get => P.Get(nameof(Theme), 0);
        set => P.Set(nameof(Theme), value);
    }

    public static DateTime LastBackup
    {
        // LastAnyBackup picks the later of this and AutoBackupLast, so a MinValue here simply
        // defers to the automatic copy.
        get => P.Get(nameof(LastBackup), DateTime.MinValue);
        set => P.Set(nameof(LastBackup), value);
    }

    // последняя копия, любая, включая автоматическую
    public static DateTime LastAnyBackup => LastBackup > AutoBackupLast ? LastBackup : AutoBackupLast;

    // 0 — выкл, 1 — раз в неделю, 2 — ежедневно
    public static int AutoBackupMode
    {
        // The default 1 means weekly automatic copies are on until turned off; AutoBackup.Keep
        // retains 8 copies for mode 1 and 15 otherwise.
        get => P.Get(nameof(AutoBackupMode), 1);
        set => P.Set(nameof(AutoBackupMode), value);
    }

    public static DateTime AutoBackupLast
    {
        get => P.Get(nameof(AutoBackupLast), DateTime.MinValue);
        set => P.Set(nameof(AutoBackupLast), value);
    }

    // ошибка последней автокопии; пусто, если копии удаются
    public static string AutoBackupError
    {
        // AutoBackup.Save stores the exception message here on failure and clears it on success,
        // and StatusText shows it instead of the date while it is non-empty.
        get => P.Get(nameof(AutoBackupError), "");
        set => P.Set(nameof(AutoBackupError), value);
    }

    // папка для автокопий; пусто, пока папку не указали
    public static string AutoBackupFolder
    {
        get => P.Get(nameof(AutoBackupFolder), "");
        set => P.Set(nameof(AutoBackupFolder), value);
    }

    // 0 — мелкий, 1 — обычный, 2 — крупный, 3 — очень крупный
    public static int FontSize
    {
        // The default 1 maps to a FontScale of 1, and any value outside 0 to 3 also gets 1.
        get => P.Get(nameof(FontSize), 1);
        set => P.Set(nameof(FontSize), value);
    }

    // множитель для крупности текста
    public static float FontScale => FontSize switch
    {
        0 => 0.9f,
        2 => 1.15f,
        3 => 1.3f,
        _ => 1f,
    };

    /// <summary>
    /// Stored generator defaults are length 20 with every Gen flag below true.
    /// </summary>
    public static int GenLength
    {
        get => P.Get(nameof(GenLength), 20);
        set => P.Set(nameof(GenLength), value);
    }
    public static bool GenUpper
    {
        get => P.Get(nameof(GenUpper), true);
        set => P.Set(nameof(GenUpper), value);
    }
    public static bool GenLower
    {
        get => P.Get(nameof(GenLower), true);
        set => P.Set(nameof(GenLower), value);
    }
    public static bool GenDigits
    {
        get => P.Get(nameof(GenDigits), true);
        set => P.Set(nameof(GenDigits), value);
    }
    public static bool GenSymbols
    {
        get => P.Get(nameof(GenSymbols), true);
        set => P.Set(nameof(GenSymbols), value);
    }
    public static bool GenNoSimilar
    {
        get => P.Get(nameof(GenNoSimilar), true);
        set => P.Set(nameof(GenNoSimilar), value);
    }

    /// <summary>
    /// Theme 0, which is the default, and any value other than 1 or 2 map to AppTheme.Unspecified.
    /// </summary>
    public static AppTheme ToAppTheme(int theme) => theme switch
    {
        1 => AppTheme.Light,
        2 => AppTheme.Dark,
        _ => AppTheme.Unspecified,
    };
}
