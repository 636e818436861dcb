/*
 * Binds the settings screen to persisted app settings and to the vault and biometric services. The
 * constructor fills every picker index from AppSettings while the loading flag is set, so the
 * change handlers do not write the same values straight back. After that, each generated
 * OnXxxChanged handler saves the new choice. Index-based pickers map through static value arrays
 * that line up position by position with their option lists. Commands open other pages, choose the
 * auto-backup folder, or wipe all data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly VaultService vault;
    private readonly BiometricService bio;
    /// <summary>
    /// While true, the change handlers return early. It is also raised briefly when BioEnabled is
    /// set from code, so that write is not treated as a user toggle.
    /// </summary>
    private bool loading;

    /// <summary>
    /// Each entry sits at the same position as its label in the matching options list, so a picker
    /// index doubles as an array index.
    /// </summary>
    private static readonly int[] LockValues = { 0, 30, 60, 300, 900, 1800 };
    private static readonly int[] ClipValues = { 15, 30, 60, 120, 0 };
    private static readonly int[] PasswordCheckValues = { 7, 14, 30, 0 };
    private static readonly int[] RecentValues = { 5, 10, 20, 30 };

    public SettingsViewModel(VaultService vault, BiometricService bio)
    {
        this.vault = vault;
        this.bio = bio;
        loading = true;
        BioAvailable = bio.IsAvailable;
        BioEnabled = bio.IsEnabled(vault);
        // A stored value missing from the array gives -1, which is clamped to 0. For example,
        // AutoLockSeconds = 45 selects index 0, the first entry.
        AutoLockIndex = Math.Max(Array.IndexOf(LockValues, AppSettings.AutoLockSeconds), 0);
        ClipboardIndex = Math.Max(Array.IndexOf(ClipValues, AppSettings.ClipboardSeconds), 0);
        var pc = Array.IndexOf(PasswordCheckValues, AppSettings.PasswordCheckDays);
        // Values that are not in the array fall back to index 1 rather than 0. For example,
        // PasswordCheckDays = 10 selects 14.
        PasswordCheckIndex = pc >= 0 ? pc : 1;
        BlockScreenshots = AppSettings.BlockScreenshots;
        // Theme, font size, expiring mode and auto-backup mode are stored as raw indices and need
        // no value array.
        ThemeIndex = AppSettings.Theme;
        var ri = Array.IndexOf(RecentValues, AppSettings.RecentCount);
        RecentIndex = ri >= 0 ? ri : 1;
        FontIndex = AppSettings.FontSize;
        ExpiringIndex = AppSettings.ExpiringMode;
        AutoBackupIndex = AppSettings.AutoBackupMode;
        loading = false;
    }

    public List<string> AutoLockOptions { get; } = new()
    {
        "Сразу", "Через 30 секунд", "Через 1 минуту", "Через 5 минут",
        "Через 15 минут", "Через 30 минут",
    };

    public List<string> ClipboardOptions { get; } = new()
    {
        "Через 15 секунд", "Через 30 секунд", "Через 1 минуту", "Через 2 минуты", "Не очищать",
    };

    public List<string> ThemeOptions { get; } = new()
    {
        "Как в системе", "Светлая", "Темная",
    };

    public List<string> RecentOptions { get; } = new()
    {
        "5 записей", "10 записей", "20 записей", "30 записей",
    };

    public List<string> FontOptions { get; } = new()
    {
        "Мелкий", "Обычный", "Крупный", "Очень крупный",
    };

    public List<string> ExpiringOptions { get; } = new()
    {
        "Не показывать", "Только с истекшим сроком", "Истекшие и за 10 дней", "Истекшие и за месяц",
    };

    public List<string> AutoBackupOptions { get; } = new()
    {
        "Выключена", "Раз в неделю, хранить 8 копий", "Раз в день, хранить 15 копий",
    };

    [ObservableProperty] private int fontIndex;
    [ObservableProperty] private int expiringIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoBackupOn))]
    private int autoBackupIndex;

    [ObservableProperty] private string autoBackupStatus = "";
    [ObservableProperty] private string autoBackupLocation = "";
    public bool AutoBackupOn => AutoBackupIndex > 0;

    /// <summary>
    /// Refreshes the two auto-backup text lines from AutoBackup. It is called again after the
    /// folder or mode changes.
    /// </summary>
    public void Load()
    {
        AutoBackupStatus = AutoBackup.StatusText;
        AutoBackupLocation = AutoBackup.LocationText;
    }

    [RelayCommand]
    private async Task AutoBackupFolder()
    {
        // A null result means the sheet was dismissed. In that case only Load runs.
        var action = await Ui.Sheet("Папка для автокопий", "Выбрать папку…", "Внутренняя память программы");
        if (action == "Выбрать папку…")
        {
            try
            {
                var picked = await BackupStorage.PickFolderAsync();
                // A cancelled picker returns here, so Load is skipped and the folder setting is
                // left unchanged.
                if (picked == null) return;
                AppSettings.AutoBackupFolder = picked;
            }
            catch (Exception ex)
            {
                await Ui.Alert("Ошибка", ex.Message);
            }
        }
        else if (action != null)
        {
            // Any other choice drops the picked folder and stores an empty path, which returns
            // backups to internal storage.
            BackupStorage.ReleaseFolder();
            AppSettings.AutoBackupFolder = "";
        }
        Load();
    }

    public string Author => "Ivan Petrov (author.example)";

    [RelayCommand]
    private void Site() => PlatformHelper.OpenUri("https://author.example/programming/elbelio");

    [RelayCommand]
    private Task Privacy() => Ui.GoTo("info?kind=privacy");

    [RelayCommand]
    private Task Terms() => Ui.GoTo("info?kind=terms");

    [ObservableProperty] private int recentIndex;
    /// <summary>
    /// ToString(3) gives three components, for example 1.4.2.
    /// </summary>
    public string Version => "Версия " + AppInfo.Version.ToString(3);

    [ObservableProperty] private bool bioAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BioText))]
    private bool bioEnabled;

    /// <summary>
    /// Runs the enable or disable on the main thread without blocking the setter. It then writes
    /// the actual outcome back under the loading flag. If enabling fails, the switch flips back to
    /// off without starting a second round.
    /// </summary>
    partial void OnBioEnabledChanged(bool value)
    {
        if (loading) return;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            bool ok;
            if (value)
            {
                ok = await bio.EnableAsync(vault);
            }
            else
            {
                bio.Disable(vault);
                ok = false;
            }
            loading = true;
            BioEnabled = ok;
            loading = false;
        });
    }

    /// <summary>
    /// BioEnabled notifies BioText. BioAvailable is only set in the constructor, so its change is
    /// not forwarded.
    /// </summary>
    public string BioText => BioAvailable ? (BioEnabled ? "Включен" : "Выключен") : "Windows Hello не настроен";

    [ObservableProperty] private int autoLockIndex;
    [ObservableProperty] private int clipboardIndex;
    public List<string> PasswordCheckOptions { get; } = new()
    {
        "Раз в неделю", "Раз в 2 недели", "Раз в месяц", "Не спрашивать",
    };
    [ObservableProperty] private int passwordCheckIndex;
    [ObservableProperty] private bool blockScreenshots;
    [ObservableProperty] private int themeIndex;

    [RelayCommand]
    private Task Back() => Ui.Back();

    partial void OnFontIndexChanged(int value)
    {
        // A negative index, such as -1 when a picker has no selection, is ignored by every index
        // handler.
        if (loading || value < 0) return;
        // Skipping an unchanged size avoids a needless ReloadFonts call.
        if (value == AppSettings.FontSize) return;
        AppSettings.FontSize = value;
        App.Current.ReloadFonts();
    }

    partial void OnExpiringIndexChanged(int value)
    {
        if (loading || value < 0) return;
        AppSettings.ExpiringMode = value;
    }

    partial void OnAutoBackupIndexChanged(int value)
    {
        if (loading || value < 0) return;
        AppSettings.AutoBackupMode = value;
        // The mode is saved before RunIfDue, so the check uses the newly chosen schedule.
        AutoBackup.RunIfDue(vault);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // After a 1.5 second pause, Load refreshes the status text to show whatever the backup
            // run produced.
            await Task.Delay(1500);
            Load();
        });
    }

    partial void OnRecentIndexChanged(int value)
    {
        if (!loading && value >= 0) AppSettings.RecentCount = RecentValues[value];
    }

    partial void OnAutoLockIndexChanged(int value)
    {
        if (!loading && value >= 0) AppSettings.AutoLockSeconds = LockValues[value];
    }
    partial void OnClipboardIndexChanged(int value)
    {
        if (!loading && value >= 0) AppSettings.ClipboardSeconds = ClipValues[value];
    }
    partial void OnPasswordCheckIndexChanged(int value)
    {
        if (!loading && value >= 0) AppSettings.PasswordCheckDays = PasswordCheckValues[value];
    }
    partial void OnBlockScreenshotsChanged(bool value)
    {
        if (loading) return;
        AppSettings.BlockScreenshots = value;
        // The flag is applied at once so the current window follows the new choice.
        PlatformHelper.ApplySecureFlag();
    }
    partial void OnThemeIndexChanged(int value)
    {
        if (loading || value < 0) return;
        App.Current.SetTheme(value);
    }

    [RelayCommand]
    private Task ChangePassword() => Ui.GoTo("password");

    [RelayCommand]
    private Task Templates() => Ui.GoTo("templates");

    [RelayCommand]
    private Task Audit() => Ui.GoTo("audit");

    [RelayCommand]
    private Task Backup() => Ui.GoTo("backup");

    [RelayCommand]
    private async Task Wipe()
    {
        // Deletion takes two steps: a confirmation dialog, then the typed word. The word is
        // compared case-insensitively under the current culture.
        if (!await Ui.Confirm("Удалить все данные?",
            "Будут удалены все записи, шаблоны, мастер-пароль и автокопии во внутренней памяти программы. Восстановить данные можно будет только из резервной копии, сохраненной в другом месте (файлы в выбранной папке автокопий не удаляются).", "Продолжить"))
            return;
        var w = await Ui.Prompt("Подтверждение", "Введите слово УДАЛИТЬ");
        if (!string.Equals(w, "УДАЛИТЬ", StringComparison.CurrentCultureIgnoreCase)) return;
        bio.DeleteKey();
        vault.Wipe();
        PlatformHelper.ClearCopied();
        // Failing to delete internal copies is reported but does not stop the wipe. The remaining
        // steps still run.
        try { BackupStorage.DeleteInternal(); }
        catch (Exception ex) { await Ui.Alert("Автокопии", "Не удалось удалить автокопии: " + ex.Message); }
        BackupStorage.ReleaseFolder();
        // This removes every stored preference of the app, including the settings loaded in the
        // constructor. The setup screen then starts from defaults.
        Preferences.Default.Clear();
        App.Current.ShowSetup();
    }
}
