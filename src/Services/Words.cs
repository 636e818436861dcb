/*
 * Holds user-facing Russian strings for Windows Hello unlock, screenshot protection, backups and
 * master-password checks, plus two builders. Copied reads AppSettings.ClipboardSeconds to say when
 * sensitive copied text will leave the clipboard. TotpHelp formats the device time and its UTC
 * offset into advice on clock drift for 2FA codes.
 */
namespace Elbelio.Services;

public static class Words
{
    public const string BioLogin = "Вход через Windows Hello";
    public const string BioNotSet = "Windows Hello не настроен";
    public const string BioAsk = "Разблокировать Elbelio через Windows Hello (отпечаток, лицо или ПИН-код Windows)? " +
                                 "Мастер-пароль по-прежнему подходит всегда.";
    public const string BioReset = "Вход через Windows Hello сброшен, войдите по паролю";
    public const string BioChangedTitle = "Windows Hello";

    public const string BioChanged = "Ключ Windows Hello изменился или удален (например, сброшен ПИН-код Windows), " +
                                     "поэтому вход через Windows Hello отключен. Войдите по мастер-паролю и снова включите его в настройках.";
    public const string BioUpgraded = "Вход через Windows Hello стал надежнее и требует повторного включения. " +
                                      "Войдите по мастер-паролю и включите его снова в настройках.";
    public const string ScreenshotsHint = "Окно не попадает в скриншоты, запись и показ экрана";
    public const string AboutData = "Данные хранятся только на этом компьютере и зашифрованы AES-256. Программа не обращается к интернету.";
    public const string BackupHint = "Данные хранятся только на этом компьютере. Сохраняйте копию в облако, на флешку или телефон: без нее при поломке компьютера данные не восстановить.";
    public const string BackupSaved = "Храните файл вне компьютера (облако, флешка, телефон) и не забудьте пароль копии.";

    public const bool HasFontSize = false;
    public const string PasswordCheckTitle = "Спрашивать мастер-пароль вместо Windows Hello";
    public const string PasswordCheckHint =
        "Чтобы мастер-пароль не забылся, иногда вход только по нему. " +
        "После трех неудачных попыток Windows Hello снова доступен.";
    public const string PasswordCheckFailed =
        "Мастер-пароль не подошел. Войдите через Windows Hello, но постарайтесь " +
        "вспомнить пароль: без него не открыть резервные копии и не войти, если Windows Hello сбросится.";

    /// <summary>
    /// Non-sensitive copies, and a zero or negative timeout, get the plain message. A timeout in
    /// whole minutes is phrased in minutes, so 120 becomes 2 with the minute word forms, while 90
    /// stays in seconds. Plural picks the Russian word form for the count.
    /// </summary>
    public static string Copied(bool sensitive)
    {
        int sec = AppSettings.ClipboardSeconds;
        if (!sensitive || sec <= 0) return "Скопировано";
        string t = sec % 60 == 0
            ? $"{sec / 60} {ViewModels.MainViewModel.Plural(sec / 60, "минуту", "минуты", "минут")}"
            : $"{sec} {ViewModels.MainViewModel.Plural(sec, "секунду", "секунды", "секунд")}";
        return "Скопировано. Через " + t + " удалится из буфера";
    }

    public static string TotpHelp(DateTime now)
    {
        // The offset is taken for the given moment, so a daylight-saving change applies to that
        // date.
        return TotpHelp(now, TimeZoneInfo.Local.GetUtcOffset(now));
    }

    private static string TotpHelp(DateTime now, TimeSpan offset)
    {
        // A TimeSpan custom format like hh prints no sign, so the sign is added separately: an
        // offset of minus five hours renders as UTC-05:00. A zero offset shows a plus sign.
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        return "Коды 2FA рассчитываются по часам этого устройства. " +
               "Если часы спешат или отстают больше чем на полминуты, сайт код не примет.\n\n" +
               $"Сейчас на устройстве: {now:dd.MM.yyyy HH:mm:ss} (UTC{sign}{offset:hh\\:mm}).\n\n" +
               "Что проверить:\n" +
               "- в Параметрах Windows, раздел «Время и язык», включите «Установить время автоматически» и нажмите «Синхронизировать»;\n" +
               "- проверьте часовой пояс;\n" +
               "- дождитесь нового кода и введите его сразу;\n" +
               "- убедитесь, что ключ 2FA введен полностью и относится к этой учетной записи.";
    }
}
