/*
 * Backs the first-run master password setup screen. The password and confirmation fields drive
 * three computed values (Strength, Hint, CanCreate), and the NotifyPropertyChangedFor attributes
 * re-raise them on every edit. Create runs only when CanCreate holds and may first ask the user to
 * accept a weak password. It then creates the vault, records the entry time, clears both fields,
 * optionally enables biometric unlock and shows the main window. Any exception becomes an alert,
 * and IsBusy is always reset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class SetupViewModel : ObservableObject
{
    private readonly VaultService vault;
    private readonly BiometricService bio;

    public const int MinLength = 8;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Strength), nameof(Hint), nameof(CanCreate))]
    private string password = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Hint), nameof(CanCreate))]
    private string confirm = "";

    [ObservableProperty]
    private bool isRevealed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool isBusy;

    public SetupViewModel(VaultService vault, BiometricService bio) { this.vault = vault; this.bio = bio; }

    public Strength Strength => PasswordTools.Estimate(Password);

    public string Hint
    {
        get
        {
            // Checks run in priority order: empty, too short, mismatch, then strength. For
            // example, a 5-character password yields "3" remaining.
            if (Password.Length == 0) return $"Не короче {MinLength} символов. Лучше фраза из нескольких слов.";
            if (Password.Length < MinLength) return $"Еще {MinLength - Password.Length} симв. минимум";
            // A mismatch is reported only once something is typed in the confirmation field.
            if (Confirm.Length > 0 && Confirm != Password) return "Пароли не совпадают";
            return Strength.Text;
        }
    }

    /// <summary>
    /// Including IsBusy disables creation while Create is running.
    /// </summary>
    public bool CanCreate => !IsBusy && Password.Length >= MinLength && Password == Confirm;

    [RelayCommand] private void ToggleReveal() => IsRevealed = !IsRevealed;

    [RelayCommand]
    private async Task Create()
    {
        // Re-checked here so an invocation that bypasses the bound enabled state still cannot
        // create.
        if (!CanCreate) return;
        // Strength level 2 or lower requires explicit confirmation. Choosing the second button
        // aborts before anything is created.
        if (Strength.Level <= 2 && !await Ui.Confirm("Слабый пароль",
            "Мастер-пароль защищает все данные. Все равно использовать этот пароль?", "Использовать", "Изменить"))
            return;

        IsBusy = true;
        try
        {
            await vault.CreateAsync(Password);
            AppSettings.LastPasswordEntry = DateTime.Now;
            // Cleared only after the vault exists, which also turns CanCreate false.
            Password = Confirm = "";

            // Declining, or having no biometric support, still proceeds to the main window.
            if (bio.IsAvailable && await Ui.Confirm("Вход через Windows Hello",
                    "Разблокировать Elbelio через Windows Hello (отпечаток, лицо или ПИН-код Windows)? Мастер-пароль по-прежнему подходит всегда.",
                    "Включить", "Не сейчас"))
                await bio.EnableAsync(vault);

            App.Current.ShowMain();
        }
        catch (Exception ex) { await Ui.Alert("Ошибка", ex.Message); }
        finally { IsBusy = false; }
    }
}
