/*
 * Decides when an automatic vault copy is due, writes it through BackupStorage, prunes older
 * entries and builds status text from AppSettings. RunIfDue takes the data on the caller's thread
 * and leaves the writing to a background task. Save records either the time or the error message,
 * which StatusText then reads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace Elbelio.Services;

public static class AutoBackup
{
    /// <summary>
    /// Mode 1 keeps 8 copies; daily mode, and also mode 0, keeps 15.
    /// </summary>
    public static int Keep => AppSettings.AutoBackupMode == 1 ? 8 : 15;

    public static bool IsDue
    {
        get
        {
            // Only the date counts, so a weekly copy made at any hour is due again from the same
            // weekday a week later, and the MinValue default makes the first copy due at once.
            DateTime last = AppSettings.AutoBackupLast.Date;
            return AppSettings.AutoBackupMode switch
            {
                1 => last <= DateTime.Today.AddDays(-7),
                2 => last < DateTime.Today,
                _ => false,
            };
        }
    }

    // данные для копии берутся сразу, запись идет в фоне и не ждет окончания
    public static void RunIfDue(VaultService vault)
    {
        if (!IsDue || vault.Items.Count == 0)
        {
            return;
        }
        byte[] data;
        try
        {
            data = vault.AutoBackupData();
        }
        catch (Exception e)
        {
            // AutoBackupLast stays unchanged, so the copy remains due on the next call.
            AppSettings.AutoBackupError = e.Message;
            return;
        }
        // The task is not awaited, and Save catches its own errors.
        Task.Run(() => Save(data));
    }

    public static bool Save(byte[] data)
    {
        string name = $"Elbelio_auto_{DateTime.Now:yyyy-MM-dd_HHmmss}.elbelio";
        try
        {
            BackupStorage.Write(name, data);
            AppSettings.AutoBackupLast = DateTime.Now;
            AppSettings.AutoBackupError = "";
            // Deletes every entry after the first Keep, in the order BackupStorage.List returns
            // them; a failed delete is ignored, so it cannot turn a saved copy into a reported
            // error.
            foreach (var old in BackupStorage.List().Skip(Keep))
            {
                try { BackupStorage.Delete(old); } catch { }
            }
            return true;
        }
        catch (Exception e)
        {
            AppSettings.AutoBackupError = e.Message;
            return false;
        }
    }

    public static string StatusText
    {
        get
        {
            var last = AppSettings.AutoBackupLast;
            var err = AppSettings.AutoBackupError;
            if (err != "")
            {
                return "Ошибка последней копии: " + err;
            }
            return last == DateTime.MinValue
                ? "Копий еще не было"
                : $"Последняя копия: {last:dd.MM.yyyy HH:mm}";
        }
    }

    public static string LocationText => AppSettings.AutoBackupFolder == ""
        ? "Внутренняя память программы"
        : (BackupStorage.FolderAvailable
            ? BackupStorage.FolderName
            : "Папка недоступна, копии пишутся во внутреннюю память");
}
