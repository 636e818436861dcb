/*
 * Drives the backup and audit screens end to end through the headless host. Each test starts a
 * vault with App, seeds items straight into VaultService, navigates to a view model and runs its
 * commands through host.Run. Answers to dialogs, pickers and prompts are queued on host.Answers in
 * the order the command asks for them. Results are read back from the latest entry in host.Shown,
 * from host.Asked, and from the files and vault left behind. Work started in the background, such
 * as automatic copies and the audit, is waited for with Until, which pumps the main thread.
 */
using Elbelio.Host;
using Elbelio.Models;
using Elbelio.Services;
using Elbelio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Elbelio.Tests;

public class BackupAuditTests
{
    /// <summary>
    /// A fixed id lets two vaults hold the same item, and a null id gives a fresh GUID in "N" form.
    /// The single field is the password.
    /// </summary>
    static VaultItem Login(string title, string password, string? id = null) => new()
    {
        Id = id ?? Guid.NewGuid().ToString("N"), TemplateId = "login", Title = title,
        Fields = [new() { Label = "Пароль", Value = password, Type = FieldType.Password }],
    };

    static void Seed(HeadlessHost host, params VaultItem[] items)
    {
        foreach (var item in items) App.Vault(host).SaveItem(item);
    }

    /// <summary>
    /// Two vaults share the item id "mail". The other vault holds its older password, and the copy
    /// exported from the second vault carries the later one, so merging has to update it.
    /// </summary>
    [Fact]
    public void EncryptedBackupIsSavedAndMergedIntoAnotherVault()
    {
        var other = App.NewFolder();
        using (var b = App.Created(other)) Seed(b, Login("Почта", "old-mail-pass", "mail"));
        var file = Path.Combine(App.NewFolder(), "copy.elbelio");
        // The same instance is seeded into both vaults, so the bank item has one id both in the
        // copy and in the vault it is merged into.
        VaultItem bank = Login("Банк", "bank-pass-1");
        using (var a = App.Created())
        {
            Seed(a, bank, Login("Почта", "new-mail-pass", "mail"), Login("Форум", "forum-pass"));
            var vm = App.Go<BackupViewModel>(a, "backup");
            Assert.Equal("Резервная копия еще не создавалась", vm.LastBackupText);
            // The hint checks length before matching: a 5-character password is refused as too
            // short. Then a confirmation one character short of the password is reported as a
            // mismatch and keeps CanExport false.
            vm.ExportPassword = "short";
            Assert.Equal("Не короче 8 символов", vm.ExportHint);
            vm.ExportPassword = "backup-pass";
            vm.ExportConfirm = "backup-pas";
            Assert.Equal("Пароли не совпадают", vm.ExportHint);
            Assert.False(vm.CanExport);
            vm.ExportConfirm = "backup-pass";
            Assert.True(vm.CanExport);
            // The queued path answers the save picker, and the toast counts all three seeded
            // items.
            a.Answers.Enqueue(file);
            a.Run(() => vm.ExportCommand.ExecuteAsync(null));
            Assert.True(File.Exists(file));
            Assert.StartsWith("Последняя копия: " + DateTime.Now.ToString("dd.MM.yyyy"), vm.LastBackupText);
            Assert.Contains(a.Shown, s => s.Contains("Копия сохранена: 3 записи"));
        }
        using var host = App.Unlocked(other);
        Seed(host, bank); // the bank item here is newer than in the copy
        var import = App.Go<BackupViewModel>(host, "backup");
        host.Answers.Enqueue(file);
        // The picker's answer becomes the import file, shown by its name only.
        host.Run(() => import.PickFileCommand.ExecuteAsync(null));
        Assert.Equal("copy.elbelio", import.ImportFileName);
        import.ImportPassword = "wrong-pass";
        host.Run(() => import.ImportCommand.ExecuteAsync(null));
        Assert.Equal("Восстановление: Неверный пароль резервной копии", host.Shown[^1]);
        import.ImportPassword = "backup-pass";
        host.Run(() => import.ImportCommand.ExecuteAsync(null));
        // The counts trace the three items: Форум is new here (added), Почта takes the copy's
        // later save (updated), and Банк keeps its own later save (unchanged).
        Assert.Equal("Восстановление: Добавлено: 1\nОбновлено: 1\nБез изменений: 1", host.Shown[^1]);
        Assert.Equal("new-mail-pass", App.Vault(host).GetItem("mail")!.Fields[0].Value);
        Assert.Equal(3, App.Vault(host).Items.Count);

        // A file that is not a backup is refused with its own message, even with the right
        // password.
        var text = Path.Combine(App.NewFolder(), "notes.txt");
        File.WriteAllText(text, "not a backup");
        host.Answers.Enqueue(text);
        host.Run(() => import.PickFileCommand.ExecuteAsync(null));
        import.ImportPassword = "backup-pass";
        host.Run(() => import.ImportCommand.ExecuteAsync(null));
        Assert.Equal("Восстановление: Файл не является резервной копией Elbelio", host.Shown[^1]);
    }

    /// <summary>Windows-1251 bytes of Russian text, made by hand so the test registers no code page itself.</summary>
    static byte[] Cp1251(string s) => s.Select(c => c is >= 'А' and <= 'я' ? (byte)(c - 'А' + 0xC0) : (byte)c).ToArray();

    [Fact]
    public void PlainTextIsExportedAfterTheMasterPasswordAndImportedOnce()
    {
        var file = Path.Combine(App.NewFolder(), "open.txt");
        using (var a = App.Created())
        {
            var work = App.Vault(a).EnsureFolder("", "Работа");
            var mail = Login("Почта", "mail-pass");
            mail.FolderId = work.Id;
            mail.Notes = "первая строка\n\nвторая строка";
            Seed(a, mail, Login("Банк", "bank-pass"));
            var vm = App.Go<BackupViewModel>(a, "backup");
            // With a wrong master password the export stops before any save picker, and Asked
            // shows this by holding no "save" question.
            vm.MasterPassword = "wrong";
            a.Run(() => vm.ExportTextCommand.ExecuteAsync(null));
            Assert.Equal("Экспорт: Неверный мастер-пароль", a.Shown[^1]);
            Assert.DoesNotContain(a.Asked, q => q.StartsWith("save"));
            vm.MasterPassword = App.Master;
            // Answers in the order asked: the confirmation prompt is accepted, then the save
            // picker gets the path.
            a.Answers.Enqueue("Понятно, сохранить");
            a.Answers.Enqueue(file);
            a.Run(() => vm.ExportTextCommand.ExecuteAsync(null));
            Assert.Equal("Экспорт: Сохранено записей: 2, групп: 1.", a.Shown[^1]);
        }
        // Items are written under a bracketed path of group and title, with CRLF line ends. Each
        // note line after the first is indented by two spaces, so the empty middle line becomes
        // two spaces.
        Assert.Contains("[/Работа/Почта/]\r\nПароль: mail-pass\r\nЗаписка: первая строка\r\n  \r\n  вторая строка\r\n", File.ReadAllText(file));

        // Written in Windows-1251, not UTF-8, so the import has to read Cyrillic from that code
        // page for Роутер and секрет to come back intact.
        var ansi = Path.Combine(App.NewFolder(), "ansi.txt");
        File.WriteAllBytes(ansi, Cp1251("[/Дом/Роутер/]\r\nЛогин: admin\r\nПароль: секрет\r\n"));
        using var host = App.Created();
        var import = App.Go<BackupViewModel>(host, "backup");
        // Importing the first file a second time shows that duplicates are skipped: that pass adds
        // nothing, skips both items and creates no group, since Работа already exists.
        foreach (var (path, result) in new[] { (file, "Добавлено записей: 2\nПропущено (уже есть): 0\nСоздано групп: 1"),
                     (ansi, "Добавлено записей: 1\nПропущено (уже есть): 0\nСоздано групп: 1"),
                     (file, "Добавлено записей: 0\nПропущено (уже есть): 2\nСоздано групп: 0") })
        {
            // Each round answers the file picker and then the import confirmation.
            host.Answers.Enqueue(path);
            host.Answers.Enqueue("Импортировать");
            host.Run(() => import.ImportTextCommand.ExecuteAsync(null));
            Assert.StartsWith("Импорт завершен: " + result, host.Shown[^1]);
        }
        var router = App.Vault(host).Items.Single(i => i.Title == "Роутер");
        Assert.Equal("Дом", App.Vault(host).GetFolder(router.FolderId)!.Name);
        // The Пароль line becomes the second field and takes the Password type from its label.
        Assert.Equal(("Пароль", "секрет", FieldType.Password), (router.Fields[1].Label, router.Fields[1].Value, router.Fields[1].Type));
        // The two-space indent is stripped on import, which restores the note's blank line.
        Assert.Equal("первая строка\n\nвторая строка", App.Vault(host).Items.Single(i => i.Title == "Почта").Notes);
    }

    /// <summary>Pumps the main thread until work started in the background shows.</summary>
    static void Until(HeadlessHost host, Func<bool> done)
    {
        // Pumps in 50 ms slices for up to 20 seconds, then asserts the condition, so a timeout
        // fails the test.
        for (var limit = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < limit;) host.Pump(TimeSpan.FromMilliseconds(50));
        Assert.True(done());
    }

    /// <summary>
    /// A missing folder counts as no copies, so checks can run before the folder exists.
    /// </summary>
    static string[] Copies(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir, "Elbelio_auto_*.elbelio") : [];

    [Fact]
    public void AutomaticCopiesAreMadeOnEntryPrunedAndKeptInThePickedFolder()
    {
        var folder = App.NewFolder();
        var inside = Path.Combine(folder, "autobackup");
        var outside = App.NewFolder();
        using (var a = App.Created(folder)) Seed(a, Login("Почта", "mail-pass"));
        Assert.Empty(Copies(inside)); // the vault was empty when it opened
        Directory.CreateDirectory(inside);
        // Nine old copies, dated the 1st to the 9th of January 2020, give the pruning something to
        // remove.
        for (var day = 1; day <= 9; day++) File.WriteAllText(Path.Combine(inside, $"Elbelio_auto_2020-01-0{day}_120000.elbelio"), "");
        using (var a = App.Unlocked(folder))
        {
            // On unlock, a copy of the now non-empty vault is added: 9 + 1 = 10 files, pruned to
            // 8. Waiting for the file of the 2nd to disappear ensures the pruning has run, not
            // only the write.
            Until(a, () => Copies(inside).Length == 8 && !File.Exists(Path.Combine(inside, "Elbelio_auto_2020-01-02_120000.elbelio")));
            var vm = App.Go<BackupViewModel>(a, "backup");
            Until(a, () => vm.AutoCopies.Count == 8);
            // Rows are newest first: today's copy leads, and the oldest one kept, from the 3rd, is
            // titled from the date and time in its file name.
            Assert.Equal(DateTime.Today, vm.AutoCopies[0].Entry.Date.Date);
            Assert.Equal("03.01.2020 12:00", vm.AutoCopies[^1].Title);

            var settings = App.Go<SettingsViewModel>(a, "//main/settings");
            // Settings first asks how to set the folder, then takes the path from the folder
            // picker.
            a.Answers.Enqueue("Выбрать папку…");
            a.Answers.Enqueue(outside);
            a.Run(() => settings.AutoBackupFolderCommand.ExecuteAsync(null));
            Assert.Equal(outside, settings.AutoBackupLocation);
            vm = App.Go<BackupViewModel>(a, "//main/backup");
            // The new copy goes only to the picked folder, and exactly one row carries the
            // picked-folder marker.
            a.Run(() => vm.CreateAutoNowCommand.ExecuteAsync(null));
            Assert.Single(Copies(outside));
            Assert.Single(vm.AutoCopies, r => r.Info.EndsWith(" · в выбранной папке"));
        }

        // A new vault (another key and master password) finds the copies in the same folder.
        using var host = App.Start();
        // A vault in a fresh data folder, with another master password, is pointed at the same
        // outside folder.
        var setup = App.Vm<SetupViewModel>(host);
        setup.Password = setup.Confirm = "Another-Master-Pass-7";
        host.Answers.Enqueue("Не сейчас");
        host.Run(() => setup.CreateCommand.ExecuteAsync(null));
        var settingsPage = App.Go<SettingsViewModel>(host, "settings");
        host.Answers.Enqueue("Выбрать папку…");
        host.Answers.Enqueue(outside);
        host.Run(() => settingsPage.AutoBackupFolderCommand.ExecuteAsync(null));
        var backup = App.Go<BackupViewModel>(host, "//main/backup");
        Until(host, () => backup.HasAutoCopies);
        // The copy was made under another master password. So the tap only loads it as the import
        // file and asks for that password, and ImportCommand then adds the single item.
        host.Answers.Enqueue("Восстановить: добавить недостающее");
        host.Run(() => backup.AutoCopyTappedCommand.ExecuteAsync(backup.AutoCopies[0]));
        Assert.StartsWith("Нужен пароль: ", host.Shown[^1]);
        Assert.True(backup.HasImportFile);
        backup.ImportPassword = App.Master;
        host.Run(() => backup.ImportCommand.ExecuteAsync(null));
        Assert.Equal("Восстановление: Добавлено: 1\nОбновлено: 0\nБез изменений: 0", host.Shown[^1]);
        Assert.Equal("Почта", App.Vault(host).Items.Single().Title);
    }

    [Fact]
    public void AutomaticCopyIsRestoredByMergeOrReplaceSavedElsewhereAndDeleted()
    {
        using var host = App.Created();
        Seed(host, Login("Почта", "mail-pass"), Login("Банк", "bank-pass"));
        var vm = App.Go<BackupViewModel>(host, "backup");
        host.Run(() => vm.CreateAutoNowCommand.ExecuteAsync(null));
        // Made earlier, so the copy saved before a replace does not take its name.
        var copy = Path.Combine(host.DataFolder, "autobackup", "Elbelio_auto_2024-03-01_090000.elbelio");
        // The copy's file is renamed; Load re-reads the folder, and the row's title follows the
        // new name.
        File.Move(vm.AutoCopies.Single().Entry.Location, copy);
        vm.Load(); // as when the page appears again
        Until(host, () => vm.AutoCopies.SingleOrDefault()?.Title == "01.03.2024 09:00");
        var row = vm.AutoCopies[0];
        // Banк is deleted and Форум added, so the copy has one item missing here and one that
        // matches.
        App.Vault(host).DeleteItem(App.Vault(host).Items.Single(i => i.Title == "Банк").Id);
        Seed(host, Login("Форум", "forum-pass"));

        host.Answers.Enqueue("Восстановить: добавить недостающее");
        host.Run(() => vm.AutoCopyTappedCommand.ExecuteAsync(row));
        // The merge restores Банк and leaves Почта unchanged, and Форум, absent from the copy, is
        // kept, giving 3 items.
        Assert.Equal("Восстановление: Добавлено: 1\nОбновлено: 0\nБез изменений: 1", host.Shown[^1]);
        Assert.Equal(3, App.Vault(host).Items.Count);

        AppSettings.AutoBackupFolder = "/proc"; // takes no files: the current state can't be saved first
        // Replace is chosen and confirmed. The error and the unchanged count show that the replace
        // stops when the prior save fails.
        host.Answers.Enqueue("Восстановить: заменить все данные");
        host.Answers.Enqueue("Заменить");
        host.Run(() => vm.AutoCopyTappedCommand.ExecuteAsync(row));
        Assert.StartsWith("Ошибка: ", host.Shown[^1]);
        Assert.Equal(3, App.Vault(host).Items.Count);
        // AppSettings is process-wide, so the folder is cleared before the replace that is meant
        // to succeed.
        AppSettings.AutoBackupFolder = "";

        host.Answers.Enqueue("Восстановить: заменить все данные");
        host.Answers.Enqueue("Заменить");
        host.Run(() => vm.AutoCopyTappedCommand.ExecuteAsync(row));
        // Only the copy's two items remain, so Форум is gone.
        Assert.Equal("Восстановление: Данные заменены копией от 01.03.2024 09:00.\nЗаписей: 2", host.Shown[^1]);
        Assert.Equal(["Банк", "Почта"], App.Vault(host).Items.Select(i => i.Title).Order());
        Assert.Equal(2, vm.AutoCopies.Count); // the state before the replace was saved first

        // Saving elsewhere writes the copy's bytes unchanged, as the byte comparison shows.
        var saved = Path.Combine(App.NewFolder(), "elsewhere.elbelio");
        host.Answers.Enqueue("Сохранить файл в другое место…");
        host.Answers.Enqueue(saved);
        host.Run(() => vm.AutoCopyTappedCommand.ExecuteAsync(row));
        Assert.Equal(File.ReadAllBytes(copy), File.ReadAllBytes(saved));

        // Deleting takes a choice and a confirmation; then the file goes and its row leaves the
        // list.
        host.Answers.Enqueue("Удалить копию");
        host.Answers.Enqueue("Удалить");
        host.Run(() => vm.AutoCopyTappedCommand.ExecuteAsync(row));
        Assert.False(File.Exists(copy));
        Assert.DoesNotContain(vm.AutoCopies, r => r.Title == row.Title);
    }

    const string Shared = "Zx9#kLm2$Qw7!pR4";

    /// <summary>Opens the audit on a vault with a popular, a weak, a reused and an old password.</summary>
    static AuditViewModel Audit(HeadlessHost host)
    {
        // Each category gets a member: a common password, a short one, one shared by two items,
        // and a strong one last changed 18 months ago.
        var old = Login("Архив", "Hq8&vTz3!mWp5#Lc");
        old.Fields[0].Changed = DateTime.Now.AddMonths(-18);
        Seed(host, Login("Почта", "Password1!"), Login("Форум", "kitten7"), Login("Банк", Shared), Login("Магазин", Shared), old);
        var vm = App.Go<AuditViewModel>(host, "audit");
        // The audit runs in the background, and an empty summary or IsBusy means it has not
        // finished.
        Until(host, () => !vm.IsBusy && vm.Summary != "");
        return vm;
    }

    static string[] Rows(AuditViewModel vm) => vm.Rows.Select(r => r.Title + ": " + r.Detail).ToArray();

    [Fact]
    public void AuditCountsWeakReusedAndOldPasswordsAndOpensTheirItems()
    {
        using var host = App.Created();
        var vm = Audit(host);
        Assert.Equal("Проверено паролей: 5", vm.Summary);
        // Tab counts in order: Почта and Форум are weak, Банк and Магазин share a password, Архив
        // is old, and none is excluded.
        Assert.Equal([2, 2, 1, 0], vm.Tabs.Select(t => t.Count));
        Assert.Equal(["Почта: популярный пароль", "Форум: слабый пароль"], Rows(vm));

        host.Run(() => vm.OpenCommand.ExecuteAsync(vm.Rows[1]));
        Assert.Equal("Форум", App.Vm<ItemViewModel>(host).Title);
        host.Run(() => App.Vm<ItemViewModel>(host).BackCommand.ExecuteAsync(null));
        // Back returns to the same audit view model, so its tabs and rows survive the visit to the
        // item.
        Assert.Same(vm, App.Vm<AuditViewModel>(host));

        vm.SelectTabCommand.Execute(vm.Tabs[2]);
        Assert.Equal(["Архив: не менялся с " + DateTime.Now.AddMonths(-18).ToString("dd.MM.yyyy")], Rows(vm));
        // An age limit of 24 months is stored in AuditMonths and the check runs again; an
        // 18-month-old password no longer counts.
        vm.AgeIndex = 2; // «2 года»
        Until(host, () => vm.Tabs[2].Count == 0);
        Assert.Equal(24, AppSettings.AuditMonths);
        Assert.Empty(vm.Rows);
    }

    [Fact]
    public void ReusedPasswordIsReplacedEverywhereAndItsItemsSkippedAndBack()
    {
        using var host = App.Created();
        var vm = Audit(host);
        // The reused tab holds one row for the shared password, covering both items.
        vm.SelectTabCommand.Execute(vm.Tabs[1]);
        host.Answers.Enqueue("Сгенерировать…");
        // Generate opens the generator page. Using its password, with "Заменить" confirmed, sets
        // it in both items and puts the replaced value first in the field's history.
        host.Run(() => vm.ReplaceCommand.ExecuteAsync(vm.Rows.Single()));
        var generator = App.Vm<GeneratorViewModel>(host);
        host.Answers.Enqueue("Заменить");
        host.Run(() => generator.UseCommand.ExecuteAsync(null));
        Until(host, () => vm.Rows.Single().Group!.Value == generator.Password);
        var bank = App.Vault(host).Items.Single(i => i.Title == "Банк");
        Assert.Equal(Shared, bank.Fields[0].History![0].Value);

        // Four answers: the manual choice, the new text, accepting the weak-password warning, and
        // confirming the replace. That makes the warning the second-to-last question asked.
        host.Answers.Enqueue("Ввести вручную");
        host.Answers.Enqueue("qwerty");
        host.Answers.Enqueue("Использовать");
        host.Answers.Enqueue("Заменить");
        host.Run(() => vm.ReplaceCommand.ExecuteAsync(vm.Rows.Single()));
        Assert.StartsWith("Слабый пароль: ", host.Asked[^2]);
        Assert.Equal(["qwerty", "qwerty"], App.Vault(host).Items.Where(i => i.Title is "Банк" or "Магазин").Select(i => i.Fields[0].Value));
        Assert.Equal(generator.Password, bank.Fields[0].History![0].Value);
        // qwerty makes both items weak, adding them to the two already there: 4.
        Assert.Equal(4, vm.Tabs[0].Count);

        host.Answers.Enqueue("Исключить все из проверки");
        host.Answers.Enqueue("Исключить");
        host.Run(() => vm.GroupMenuCommand.ExecuteAsync(vm.Rows.Single()));
        // Excluding the group takes both items out of the weak and reused tabs and lists them as
        // excluded: [2, 0, 1, 2]. Архив stays old.
        Assert.Equal([2, 0, 1, 2], vm.Tabs.Select(t => t.Count));
        vm.SelectTabCommand.Execute(vm.Tabs[3]);
        host.Run(() => vm.OpenCommand.ExecuteAsync(vm.Rows[0]));
        var item = App.Vm<ItemViewModel>(host);
        // Returning the opened item to the check from its own page leaves only Магазин excluded,
        // and its row has no detail text.
        host.Answers.Enqueue("Вернуть в проверку стойкости");
        host.Run(() => item.MoreCommand.ExecuteAsync(null));
        host.Run(() => item.BackCommand.ExecuteAsync(null));
        Until(host, () => vm.Tabs[3].Count == 1);
        Assert.Equal(["Магазин: "], Rows(vm));
    }
}
