/*
 * Backs the backup screen, which offers four routes: a plaintext text export and import, an
 * encrypted file export under its own password, a restore from a picked encrypted file, and a list
 * of automatic copies that can be restored, saved elsewhere or deleted. Each long operation sets
 * IsBusy, and IsBusy feeds CanExport, CanImport and CanExportText, so the buttons disable while
 * work runs. The fields importData and importReplace hold a pending restore between PickFile, or
 * an auto-copy restore that needs a password, and Import, which clears them on success. Load
 * should run when the screen appears, to fill the last-backup text and the auto-copy list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class BackupViewModel : ObservableObject
{
    /// <summary>
    /// Vault used for password checks, export, import and the record and group counts shown in
    /// alerts.
    /// </summary>
    VaultService db;
    /// <summary>
    /// Backup bytes waiting for a password; non-null is one of the conditions for CanImport.
    /// </summary>
    byte[]? importData;
    /// <summary>
    /// Whether the pending import replaces all data; PickFile sets it to false, and RestoreAuto
    /// copies it from the chosen auto-copy action.
    /// </summary>
    bool importReplace;

    public BackupViewModel(VaultService vault)
    {
        db = vault;
    }

    // ---- открытый текстовый формат ----
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport), nameof(ExportHint))] string exportPassword = "";
    /// <summary>
    /// Both export fields notify CanExport and ExportHint, so the hint and the button update on
    /// each keystroke.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport), nameof(ExportHint))] string exportConfirm = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanImport))] string importPassword = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasImportFile), nameof(CanImport))] string importFileName = "";
    [ObservableProperty] bool isRevealed;
    /// <summary>
    /// Notifies all three Can* properties, so every command button reflects a running operation.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport), nameof(CanImport), nameof(CanExportText))] bool isBusy;
    [ObservableProperty] string lastBackupText = "";
    /// <summary>
    /// Used only by ExportText to re-verify the master password before writing plaintext.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExportText))] string masterPassword = "";
    public bool CanExportText => !IsBusy && MasterPassword.Length > 0;

    [RelayCommand]
    async Task ImportText()
    {
        FileResult? file;
        byte[] data;
        string name;
        try
        {
            App.ExternalDialog = true;
            // ExternalDialog stays true while the system picker is open; finally resets it even on
            // cancel or error.
            file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Текстовый файл для импорта" });
            if (file == null) return;
            name = file.FileName;
            using var s = await file.OpenReadAsync();
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            data = ms.ToArray();
        }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); return; }
        finally { App.ExternalDialog = false; }

        // Decodes the bytes to text, then parses it into records that carry a Path and Fields.
        var records = TextExchange.Parse(TextExchange.Decode(data));
        // Only records with at least one field count as entries, so path-only records are not
        // counted.
        int entries = records.Count(r => r.Fields.Count > 0);
        // Counts distinct path prefixes: paths [A,B] and [A,C] give A, A/B, A, A/C, which makes 3
        // distinct.
        int paths = records.SelectMany(r => r.Path.Select((_, i) => string.Join("/", r.Path.Take(i + 1)))).Distinct().Count();
        // With no entries, the expected format is shown and nothing is imported.
        if (entries == 0)
        {
            await Ui.Alert("Импорт", "В файле не найдено записей. Ожидается формат:\n\n[/Группа/Название записи/]\nПоле: значение");
            return;
        }
        // The user sees the counts and must confirm before anything is written to the vault.
        if (!await Ui.Confirm("Импорт", $"Файл «{name}»:\nзаписей: {entries}\nгрупп: {paths}\n\n" +
            "Группы с такими же названиями будут объединены с существующими, одинаковые записи пропущены.", "Импортировать", "Отмена"))
            return;
        IsBusy = true;
        try
        {
            // The result reports Added, Skipped and FoldersCreated for the closing alert.
            var r = TextExchange.Import(db, records);
            await Ui.Alert("Импорт завершен",
                $"Добавлено записей: {r.Added}\nПропущено (уже есть): {r.Skipped}\nСоздано групп: {r.FoldersCreated}\n\n" +
                "Не забудьте удалить исходный файл: он не зашифрован.");
        }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    async Task ExportText()
    {
        // Repeats the button guard in case the command is invoked while disabled.
        if (!CanExportText) return;
        IsBusy = true;
        try
        {
            // A wrong password and a lockout both stop the export, and a lockout shows the wait
            // time from VaultService.LockoutText.
            var ver = await db.VerifyPasswordAsync(MasterPassword);
            if (ver.Status != UnlockStatus.Ok)
            {
                await Ui.Alert("Экспорт", ver.Status == UnlockStatus.LockedOut ? VaultService.LockoutText(ver.Wait) : "Неверный мастер-пароль");
                return;
            }
            // Cleared only after a successful check; a wrong password leaves the field as typed.
            MasterPassword = "";

            // Cancelling returns here, and finally still clears IsBusy.
            if (!await Ui.Confirm("Файл не будет зашифрован",
                "Любой, кто получит этот файл, увидит все пароли и данные карт. Храните его в надежном месте и удалите, когда он станет не нужен.",
                "Понятно, сохранить", "Отмена"))
                return;

            var data = Encoding.UTF8.GetBytes(TextExchange.Export(db));
            // The success alert appears only when SaveFileAsync returns true; a cancelled save
            // stays silent.
            if (await PlatformHelper.SaveFileAsync($"Elbelio_открытый_{DateTime.Now:yyyy-MM-dd_HHmm}.txt", data, "text/plain"))
                await Ui.Alert("Экспорт", $"Сохранено записей: {db.Items.Count}, групп: {db.Folders.Count}.");
        }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); }
        finally { App.ExternalDialog = false; IsBusy = false; }
    }

    public bool HasImportFile => ImportFileName != "";
    /// <summary>
    /// Needs at least 8 characters and an exact match: "abcdefgh" with an empty confirm gives
    /// false.
    /// </summary>
    public bool CanExport => !IsBusy && ExportPassword.Length >= 8 && ExportPassword == ExportConfirm;
    public bool CanImport => !IsBusy && importData != null && ImportPassword.Length > 0;

    /// <summary>
    /// Checks run in order: empty, too short, then mismatch. A mismatch shows only once the confirm
    /// field is non-empty, so a blank confirm gives an empty hint while CanExport is still false.
    /// </summary>
    public string ExportHint => ExportPassword.Length == 0
        ? "Можно указать текущий мастер-пароль или отдельный пароль для копии"
        : ExportPassword.Length < 8
            ? "Не короче 8 символов"
            : ExportConfirm.Length > 0 && ExportConfirm != ExportPassword
                ? "Пароли не совпадают"
                : "";

    /// <summary>
    /// Starts LoadAutoCopies without awaiting it, so the list fills in after Load returns.
    /// </summary>
    public void Load()
    {
        UpdateLastText();
        _ = LoadAutoCopies();
    }

    void UpdateLastText()
    {
        var dt = AppSettings.LastAnyBackup;
        // DateTime.MinValue means no backup has been recorded yet.
        LastBackupText = dt == DateTime.MinValue ? "Резервная копия еще не создавалась" : $"Последняя копия: {dt:dd.MM.yyyy HH:mm}";
    }

    // ---- автокопии ----
    public ObservableCollection<AutoCopyRow> AutoCopies { get; } = [];
    [ObservableProperty] string autoText = "";
    [ObservableProperty] bool hasAutoCopies;

    async Task LoadAutoCopies()
    {
        List<BackupEntry> all;
        // Listing runs on the thread pool; a failure gives an empty list and stores the message in
        // AppSettings.AutoBackupError.
        try { all = await Task.Run(BackupStorage.List); }
        catch (Exception ex) { all = []; AppSettings.AutoBackupError = ex.Message; }
        // Rebuilds the whole collection on each call rather than updating rows in place.
        AutoCopies.Clear();
        foreach (var e in all) AutoCopies.Add(new AutoCopyRow(e));
        HasAutoCopies = AutoCopies.Count > 0;

        // Mode 1 is weekly and mode 2 is daily; any other value reads as switched off.
        string mode = AppSettings.AutoBackupMode switch
        {
            1 => "раз в неделю, хранится 8 копий",
            2 => "раз в день, хранится 15 копий",
            _ => "выключены (включаются в настройках)"
        };
        AutoText = $"Автокопии: {mode}.\nПапка: {AutoBackup.LocationText}.\n{AutoBackup.StatusText}";
    }

    [RelayCommand]
    async Task CreateAutoNow()
    {
        // If an operation is already running, the tap is ignored.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Takes the snapshot on the calling thread and writes it on the thread pool; Save
            // returns false on failure and leaves its message in AutoBackupError.
            var data = db.AutoBackupData();
            if (!await Task.Run(() => AutoBackup.Save(data)))
                await Ui.Alert("Ошибка", AppSettings.AutoBackupError);
        }
        finally { IsBusy = false; }
        // Runs after finally, so the text and the list refresh even when the save failed.
        UpdateLastText();
        await LoadAutoCopies();
    }

    [RelayCommand]
    async Task AutoCopyTapped(AutoCopyRow row)
    {
        if (IsBusy) return;
        // Sheet returns the chosen label or null, and the switch matches the same literal strings,
        // so renaming a label means changing it in both places.
        var action = await Ui.Sheet("Копия от " + row.Title, new[] { "Восстановить: добавить недостающее", "Восстановить: заменить все данные", "Сохранить файл в другое место…", "Удалить копию" });
        if (action == null) return;
        try
        {
            // The copy is read before the action runs, for every choice including delete; a read
            // error goes to the catch alert.
            var data = await Task.Run(() => BackupStorage.Read(row.Entry));
            switch (action)
            {
                case "Восстановить: добавить недостающее":
                    await RestoreAuto(row, data, false);
                    break;
                case "Восстановить: заменить все данные":
                    // Cancelling the confirmation returns before anything is restored.
                    if (!await Ui.Confirm("Заменить все данные?",
                        "Все текущие записи, группы и шаблоны будут заменены содержимым копии от " + row.Title + ".\n\nТекущее состояние перед этим сохранится отдельной автокопией.",
                        "Заменить", "Отмена")) return;
                    await RestoreAuto(row, data, true);
                    break;
                case "Сохранить файл в другое место…":
                    await PlatformHelper.SaveFileAsync(row.Entry.Name, data, "application/octet-stream");
                    break;
                case "Удалить копию":
                    if (!await Ui.Confirm("Удалить копию?", "Копия от " + row.Title + " будет удалена.", "Удалить", "Отмена")) return;
                    // Deletes the copy, then reloads the list so the row disappears.
                    BackupStorage.Delete(row.Entry);
                    await LoadAutoCopies();
                    break;
            }
        }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); }
        finally { App.ExternalDialog = false; }
    }

    /// <summary>
    /// Restores an auto copy through ImportAsync with a null password; a null result means the
    /// vault cannot open it without a password.
    /// </summary>
    async Task RestoreAuto(AutoCopyRow row, byte[] data, bool replace)
    {
        IsBusy = true;
        try
        {
            if (replace)
            {
                // Snapshot of the current state, saved as a new auto copy before the replace.
                var current = db.AutoBackupData();
                // Without that copy nothing is replaced, so the current data is never lost.
                if (!await Task.Run(() => AutoBackup.Save(current)))
                {
                    await Ui.Alert("Ошибка", AppSettings.AutoBackupError);
                    return;
                }
            }
            // On merge, the result reports added, updated and skipped counts; on replace, only
            // Added is shown.
            var r = await db.ImportAsync(data, null, replace);
            if (r == null)
            {
                // Hands the copy to the manual restore section, keeping the replace choice and
                // showing the file name; CanImport is raised by hand because importData is a plain
                // field.
                importData = data;
                importReplace = replace;
                ImportFileName = row.Entry.Name;
                OnPropertyChanged(nameof(CanImport));
                await Ui.Alert("Нужен пароль",
                    "Эта копия сделана с другим ключом хранилища. Введите мастер-пароль, который действовал на момент копии, в разделе «Восстановить из копии» ниже." +
                    (replace ? " После этого текущие данные будут заменены содержимым копии." : ""));
                return;
            }
            await Ui.Alert("Восстановление", replace
                ? $"Данные заменены копией от {row.Title}.\nЗаписей: {r.Added}"
                : $"Добавлено: {r.Added}\nОбновлено: {r.Updated}\nБез изменений: {r.Skipped}");
        }
        finally { IsBusy = false; }
        // Reached only on the success path, because the early returns inside try leave the method
        // after finally.
        await LoadAutoCopies();
    }

    [RelayCommand]
    Task Back() => Ui.Back();

    [RelayCommand]
    void ToggleReveal() => IsRevealed = !IsRevealed;

    [RelayCommand]
    async Task Export()
    {
        if (!CanExport) return;
        IsBusy = true;
        try
        {
            // Encrypts with ExportPassword, which can differ from the master password.
            var bytes = await db.ExportAsync(ExportPassword);
            if (!await PlatformHelper.SaveFileAsync($"Elbelio_{DateTime.Now:yyyy-MM-dd_HHmm}.elbelio", bytes, "application/octet-stream"))
                return;
            // Recorded only after the file is saved, so a cancelled save leaves the last-backup
            // time unchanged.
            AppSettings.LastBackup = DateTime.Now;
            // Clearing both fields also recomputes CanExport and ExportHint.
            ExportPassword = ExportConfirm = "";
            Load();
            await Ui.Alert("Резервная копия", $"Копия сохранена: {db.Items.Count} {MainViewModel.Plural(db.Items.Count, "запись", "записи", "записей")}." +
                "\n\nХраните файл вне компьютера (облако, флешка, телефон) и не забудьте пароль копии.");
        }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); }
        finally { App.ExternalDialog = false; IsBusy = false; }
    }

    [RelayCommand]
    async Task PickFile()
    {
        try
        {
            App.ExternalDialog = true;
            // Reads the whole file into memory; importReplace is set to false, so a picked file
            // always merges.
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Файл резервной копии" });
            if (file == null) return;
            using var s = await file.OpenReadAsync();
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            importData = ms.ToArray();
            importReplace = false;
            ImportFileName = file.FileName;
            // Raised by hand because importData is a plain field that the toolkit does not track.
            OnPropertyChanged(nameof(CanImport));
        }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); }
        finally { App.ExternalDialog = false; }
    }

    [RelayCommand]
    async Task Import()
    {
        // Requires pending data and a non-empty password.
        if (!CanImport) return;
        IsBusy = true;
        try
        {
            // Captured before the state is cleared, so the final message matches the mode that
            // ran.
            bool replace = importReplace;
            var r = await db.ImportAsync(importData!, ImportPassword, replace);
            // Null means a wrong password; the data and mode stay, so the user can retry. An
            // InvalidDataException is shown under the restore title, and any other error under the
            // error title.
            if (r == null)
            {
                await Ui.Alert("Восстановление", "Неверный пароль резервной копии");
                return;
            }
            // Clearing the pending state on success disables Import until another file is chosen.
            ImportPassword = "";
            importData = null;
            importReplace = false;
            ImportFileName = "";
            await Ui.Alert("Восстановление", replace
                ? $"Данные заменены содержимым копии.\nЗаписей: {r.Added}"
                : $"Добавлено: {r.Added}\nОбновлено: {r.Updated}\nБез изменений: {r.Skipped}");
        }
        catch (InvalidDataException ex) { await Ui.Alert("Восстановление", ex.Message); }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); }
        finally { IsBusy = false; }
    }
}
