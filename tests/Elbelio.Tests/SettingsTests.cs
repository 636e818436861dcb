/*
 * Checks that each settings choice is stored, takes effect and survives a restart on the same data
 * folder. The first test sets each choice and sees it show in the special root rows, the theme,
 * the screenshot flag, the clipboard message and automatic copies. It then restarts and reads the
 * choices back after unlocking. The second test follows each link on the settings page to its
 * route or info page and comes back. SpecialRows looks up the root list's recent and expiring rows
 * by their fixed ids.
 */
using Elbelio.Host;
using Elbelio.Models;
using Elbelio.Services;
using Elbelio.ViewModels;
using Elbelio.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Elbelio.Tests;

public class SettingsTests
{
    /// <summary>The Recent and «Скоро истекает» rows of the vault's root, as count texts (null when the row is missing).</summary>
    static (string? Recent, string? Expiring) SpecialRows(HeadlessHost host)
    {
        var rows = App.Vm<MainViewModel>(host).Rows;
        // FirstOrDefault with ?. yields null for a row that is absent, so a setting that hides a
        // row reads as null.
        return (rows.FirstOrDefault(r => r.Id == MainViewModel.RecentKey)?.Subtitle,
            rows.FirstOrDefault(r => r.Id == MainViewModel.ExpKey)?.Subtitle);
    }

    [Fact]
    public void EachChoiceStoresTakesEffectAndSurvivesRestart()
    {
        var folder = App.NewFolder();
        var copies = App.NewFolder();
        using (var host = App.Created(folder))
        {
            // Six items opened once each; the last one's validity ends in five days.
            var vault = host.Services.GetRequiredService<VaultService>();
            // All six records are saved and marked recent; only the sixth gets a ValidUntil five
            // days ahead, giving counts of 6 and 1.
            for (int i = 1; i <= 6; i++)
            {
                var item = new VaultItem { Title = "Запись " + i, Notes = "заметка " + i };
                if (i == 6) item.Fields.Add(new VaultField { Type = FieldType.ValidUntil, Value = DateTime.Today.AddDays(5).ToString("dd.MM.yyyy") });
                vault.SaveItem(item);
                vault.TouchRecent(item.Id);
            }
            var main = App.Vm<MainViewModel>(host);
            main.Refresh();
            Assert.Equal((FolderLook.CountText(6), FolderLook.CountText(1)), SpecialRows(host));

            host.Run(() => main.SettingsCommand.ExecuteAsync(null));
            var s = App.Vm<SettingsViewModel>(host);
            // Turning on biometrics raises two prompts, and these two answers reply to them.
            // Pumping lets that finish before the other settings change.
            host.Answers.Enqueue("OK");
            host.Answers.Enqueue("OK");
            s.BioEnabled = true;
            host.Pump();
            s.AutoLockIndex = 0;        // «Сразу»
            s.ClipboardIndex = 3;       // «Через 2 минуты»
            s.PasswordCheckIndex = 0;   // «Раз в неделю»
            s.RecentIndex = 0;          // «5 записей»
            s.ExpiringIndex = 1;        // «Только с истекшим сроком»
            s.ThemeIndex = 2;           // «Темная»
            s.BlockScreenshots = false;
            // Theme and screenshot choices apply at once, before the settings page is left.
            Assert.Equal(AppTheme.Dark, Application.Current!.UserAppTheme);
            Assert.False(AppSettings.BlockScreenshots);

            // The first answer picks the folder option and the second supplies the path.
            host.Answers.Enqueue("Выбрать папку…");
            host.Answers.Enqueue(copies);
            host.Run(() => s.AutoBackupFolderCommand.ExecuteAsync(null));
            Assert.Equal(copies, s.AutoBackupLocation);
            Assert.Equal("Копий еще не было", s.AutoBackupStatus);
            s.AutoBackupIndex = 2;      // «Раз в день»: due at once, the status follows 1.5 s later
            // Running the host for two seconds covers the 1.5 s delay, so the copy file and the
            // new status both exist.
            host.Run(() => Task.Delay(2000));
            Assert.Single(Directory.GetFiles(copies, "Elbelio_auto_*.elbelio"));
            Assert.StartsWith("Последняя копия: " + DateTime.Now.ToString("dd.MM.yyyy"), s.AutoBackupStatus);

            host.Run(() => s.BackCommand.ExecuteAsync(null));
            // The «5 записей» limit trims six recent records to 5. Under «Только с истекшим
            // сроком» a record with five days left no longer counts, so that row disappears.
            Assert.Equal((FolderLook.CountText(5), null), SpecialRows(host));

            var shown = App.Go<ItemViewModel>(host, "item?id=" + vault.Items[0].Id);
            // Copying notes reports the two-minute clipboard choice in its message.
            shown.CopyNotesCommand.Execute(null);
            host.Pump();
            Assert.Contains("Скопировано. Через 2 минуты удалится из буфера", host.Shown);

            // AutoLockIndex 0 («Сразу») makes stopping lock at once. Pushing the last password
            // entry eight days back makes the weekly check due for the next start.
            host.Stop();
            Assert.IsType<UnlockPage>(host.Page);
            // Eight days pass without the master password.
            AppSettings.LastPasswordEntry = DateTime.Now.AddDays(-8);
        }

        using var again = App.Start(folder);
        var unlock = App.Vm<UnlockViewModel>(again);
        // After the restart the password is required, and the dark theme is already applied before
        // unlocking.
        Assert.True(unlock.MustTypePassword);
        Assert.Equal(AppTheme.Dark, Application.Current!.UserAppTheme);
        unlock.Password = App.Master;
        again.Run(() => unlock.UnlockCommand.ExecuteAsync(null));
        var kept = App.Go<SettingsViewModel>(again, "settings");
        // The reloaded indices match the values set above, with AutoBackupIndex 2 for the daily
        // copy.
        Assert.Equal((0, 3, 0, 0, 1, 2, false, 2), (kept.AutoLockIndex, kept.ClipboardIndex, kept.PasswordCheckIndex,
            kept.RecentIndex, kept.ExpiringIndex, kept.ThemeIndex, kept.BlockScreenshots, kept.AutoBackupIndex));
        Assert.Equal(copies, kept.AutoBackupLocation);
        // Biometrics stays on across the restart.
        Assert.Equal("Включен", kept.BioText);
    }

    [Fact]
    public void LinksOpenTheirPagesTheSiteAndShowTheVersion()
    {
        using var host = App.Created();
        var s = App.Go<SettingsViewModel>(host, "settings");
        foreach (var (link, route) in new[] { (s.ChangePasswordCommand, "password"), (s.TemplatesCommand, "templates"),
                     (s.AuditCommand, "audit"), (s.BackupCommand, "backup") })
        {
            // Each link pushes its route; «..» then pops back to settings before the next link.
            host.Run(() => link.ExecuteAsync(null));
            Assert.Equal(route, Routing.GetRoute(host.Page));
            host.Run(() => Shell.Current.GoToAsync(".."));
        }
        foreach (var (link, heading, section) in new[] { (s.PrivacyCommand, "Политика конфиденциальности", "Передача данных"),
                     (s.TermsCommand, "Условия использования", "Отказ от ответственности") })
        {
            host.Run(() => link.ExecuteAsync(null));
            // Both documents open on InfoPage; the cast assumes every child of Body is a Label.
            var info = Assert.IsType<InfoPage>(host.Page);
            Assert.Equal(heading, info.FindByName<Label>("Header").Text);
            Assert.Contains(section, info.FindByName<VerticalStackLayout>("Body").Children.Select(l => ((Label)l).Text));
            host.Run(() => Shell.Current.GoToAsync(".."));
        }
        // The site link is reported through the host as an «open:» line; pumping lets that run
        // first.
        s.SiteCommand.Execute(null);
        host.Pump();
        Assert.Contains("open: https://author.example/programming/elbelio", host.Shown);
        Assert.Equal("Версия 1.0.0", s.Version);
    }
}
