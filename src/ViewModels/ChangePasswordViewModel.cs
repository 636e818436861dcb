/*
 * Collects the current master password and a new one typed twice, then asks the vault service to
 * change it. Edits to the text fields and to IsBusy raise change notifications for the derived
 * Strength, Hint and CanSave, so the form re-reads them. Save sets IsBusy for the whole call and
 * clears it in finally, whatever the outcome.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Services;

namespace Elbelio.ViewModels;

/// <summary>
/// Экран смены мастер-пароля. Старые резервные копии по-прежнему открываются тем паролем, с которым
/// они были сохранены, - об этом сообщается после смены.
/// </summary>
public partial class ChangePasswordViewModel(VaultService vault) : ObservableObject
{
    private readonly VaultService _vault = vault;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave))]
    public partial string OldPassword { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Strength), nameof(Hint), nameof(CanSave))]
    public partial string NewPassword { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Hint), nameof(CanSave))]
    public partial string Confirm { get; set; } = "";

    [ObservableProperty]
    public partial bool IsRevealed { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave))]
    public partial bool IsBusy { get; set; }

    public Strength Strength => PasswordTools.Estimate(NewPassword);

    /// <summary>Подсказка о надежности под полем.</summary>
    public string Hint => NewPassword.Length == 0 ? "Не короче 8 символов"
        : NewPassword.Length < SetupViewModel.MinLength ? $"Еще {SetupViewModel.MinLength - NewPassword.Length} симв. минимум"
        : Confirm.Length > 0 && Confirm != NewPassword ? "Пароли не совпадают"
        : Strength.Text;

    /// <summary>
    /// Saving needs a non-empty old password and a new one of at least SetupViewModel.MinLength
    /// that matches Confirm. For example, "abcdefgh" with confirm "abcdefg" gives false.
    /// </summary>
    public bool CanSave => !IsBusy && OldPassword.Length > 0
        && NewPassword.Length >= SetupViewModel.MinLength && NewPassword == Confirm;

    [RelayCommand]
    private void ToggleReveal() => IsRevealed = !IsRevealed;

    [RelayCommand]
    private Task Back() => Ui.Back();

    [RelayCommand]
    private async Task Save()
    {
        // The command can still be invoked when CanSave is false, so the check is repeated here.
        if (!CanSave) return;
        IsBusy = true;
        try
        {
            var result = await _vault.ChangePasswordAsync(OldPassword, NewPassword);
            // LockedOut shows the wait text built from result.Wait. Every other non-Ok status is
            // reported as a wrong current password.
            if (result.Status != UnlockStatus.Ok)
            {
                await Ui.Alert("Смена пароля", result.Status == UnlockStatus.LockedOut
                    ? VaultService.LockoutText(result.Wait) : "Текущий пароль указан неверно");
                return;
            }
            // Clearing the fields also turns CanSave false before the alerts are awaited.
            OldPassword = NewPassword = Confirm = "";
            AppSettings.LastPasswordEntry = DateTime.Now;
            await Ui.Alert("Смена пароля", "Мастер-пароль изменен. Старые резервные копии по-прежнему " +
                "открываются тем паролем, с которым они были сохранены.");
            await Ui.Back();
        }
        catch (Exception ex)
        {
            await Ui.Alert("Ошибка", ex.Message);
        }
        finally
        {
            // Reset in finally so the form works again after a rejection or an exception.
            IsBusy = false;
        }
    }
}
