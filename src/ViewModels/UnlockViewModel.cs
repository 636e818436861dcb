/*
 * Drives the unlock screen: a password unlock through the vault, and an optional biometric unlock
 * that decrypts the vault key from the vault's biometric blob. OnAppearing decides whether
 * biometrics are shown, whether a periodic master-password check is due and whether a lockout is
 * active, then may start biometrics automatically. While the check is due, biometrics stay hidden
 * until the password is entered, but three failed attempts bring them back. A lockout starts a
 * one-second dispatcher timer that refreshes the remaining-time text and clears the lockout once
 * the vault reports no time left.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class UnlockViewModel : ObservableObject
{
    private readonly VaultService vault;
    private readonly BiometricService bio;
    /// <summary>
    /// Set on the first automatic attempt, so AutoBio prompts at most once for this instance.
    /// </summary>
    private bool bioTried;
    private IDispatcherTimer? timer;
    // в каких случаях мастер-пароль обязателен
    private const int PasswordCheckAttempts = 3;
    /// <summary>
    /// Computed in OnAppearing; Bio and PasswordFailed read it.
    /// </summary>
    private bool passwordDue;
    /// <summary>
    /// Never reset here, so failures counted during a due check carry over to later OnAppearing
    /// calls on the same instance.
    /// </summary>
    private int passwordFails;

    public UnlockViewModel(VaultService vault, BiometricService bio)
    {
        this.vault = vault;
        this.bio = bio;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUnlock))]
    public partial string Password { get; set; } = "";

    [ObservableProperty]
    public partial bool IsRevealed { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUnlock))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string Error { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUnlock))]
    public partial bool IsLockedOut { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBio))]
    public partial bool BioEnabled { get; set; }

    // требовать ввод мастер-пароля, биометрию пока не показывать
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBio))]
    public partial bool MustTypePassword { get; set; }

    // биометрия доступна и ввод пароля сейчас не обязателен
    public bool ShowBio => BioEnabled && !MustTypePassword;

    public bool HasError => Error != "";

    public bool CanUnlock => !IsBusy && !IsLockedOut && Password.Length > 0;

    public void OnAppearing()
    {
        BioEnabled = bio.IsEnabled(vault) && bio.IsAvailable;
        passwordDue = BioEnabled && IsPasswordDue();
        // Once three failures are counted, later appearances keep biometrics visible even while
        // the check is due.
        MustTypePassword = passwordDue && passwordFails < PasswordCheckAttempts;

        // уведомление о сбросе биометрии
        if (bio.TakeNotice() is { } note)
            Error = note;

        CheckLockout();

        if (App.IsForeground)
            AutoBio();
    }

    // вход биометрией при открытии
    public void AutoBio()
    {
        if (!ShowBio || bioTried || IsLockedOut)
            return;
        bioTried = true;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(300);
            await Bio();
        });
    }

    public void OnDisappearing() =>
        timer?.Stop();

    [RelayCommand]
    private void ToggleReveal() =>
        IsRevealed = !IsRevealed;

    [RelayCommand]
    private async Task Unlock()
    {
        // The guard repeats CanUnlock because the command can run without going through the
        // button's enabled state; an empty password or an active lockout exits with no message.
        if (!CanUnlock)
            return;
        IsBusy = true;
        Error = "";
        try
        {
            var result = await vault.UnlockAsync(Password);
            switch (result.Status)
            {
                case UnlockStatus.Ok:
                    Password = "";
                    // Recording the entry restarts the period that IsPasswordDue measures.
                    AppSettings.LastPasswordEntry = DateTime.Now;
                    App.Current.ShowMain();
                    break;
                case UnlockStatus.WrongPassword:
                    Error = "Неверный пароль";
                    PasswordFailed();
                    break;
                // A lockout reply refreshes the lockout state and countdown, and during a due
                // check it also counts as a failed password.
                case UnlockStatus.LockedOut:
                    CheckLockout();
                    PasswordFailed();
                    break;
            }
        }
        catch (Exception e)
        {
            Error = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Bio()
    {
        var blob = vault.BioBlob;
        // With no stored blob there is nothing to decrypt, and a running password unlock also
        // blocks this path.
        if (blob == null || IsBusy)
            return;
        Error = "";
        var result = await bio.DecryptAsync(blob);
        switch (result.Status)
        {
            case BioStatus.Ok:
                if (vault.UnlockWithKey(result.Data!))
                {
                    // Backdates the last entry so the check falls due again one day later instead
                    // of after a full period: with PasswordCheckDays 7 it becomes now minus 6
                    // days.
                    if (passwordDue)
                        AppSettings.LastPasswordEntry = DateTime.Now.AddDays(1 - AppSettings.PasswordCheckDays);
                    App.Current.ShowMain();
                }
                else
                {
                    // The decrypted key did not open the vault, so its bytes go to Crypto.Wipe and
                    // biometrics are turned off for this vault.
                    Crypto.Wipe(result.Data!);
                    bio.Disable(vault);
                    BioEnabled = false;
                    Error = "Вход через Windows Hello сброшен, войдите по паролю";
                }

                break;
            case BioStatus.Invalidated:
                bio.Disable(vault);
                BioEnabled = false;
                await Ui.Alert("Windows Hello",
                    "Ключ Windows Hello изменился или удален (например, сброшен ПИН-код Windows), поэтому вход через Windows Hello отключен. Войдите по мастер-паролю и снова включите его в настройках.");
                break;
            case BioStatus.Error:
                Error = result.Message ?? "Ошибка биометрии";
                break;
        }
    }

    // истёк ли срок с последнего ввода мастер-пароля
    private static bool IsPasswordDue()
    {
        var days = AppSettings.PasswordCheckDays;
        if (days <= 0)
            return false;
        // A missing timestamp starts the period now instead of making the check due at once.
        if (AppSettings.LastPasswordEntry == DateTime.MinValue)
        {
            // условие включено позже, с этого момента
            AppSettings.LastPasswordEntry = DateTime.Now;
            return false;
        }

        // With 30 days and a last entry 30 days and 1 minute ago the check is due; at 29 days it
        // is not.
        return DateTime.Now - AppSettings.LastPasswordEntry >= TimeSpan.FromDays(days);
    }

    // несколько неверных проверок подряд, биометрию снова показываем
    private void PasswordFailed()
    {
        if (!passwordDue)
            return;
        passwordFails++;
        // With three attempts, the first two failures return here and the third turns
        // MustTypePassword off and shows the warning; later failures change nothing because
        // MustTypePassword is already false.
        if (passwordFails < PasswordCheckAttempts || !MustTypePassword)
            return;
        MustTypePassword = false;
        Error =
            "Мастер-пароль не подошел. Войдите через Windows Hello, но постарайтесь вспомнить пароль: без него не открыть резервные копии и не войти, если Windows Hello сбросится.";
    }

    private void CheckLockout()
    {
        var left = vault.LockoutLeft();
        IsLockedOut = left > TimeSpan.Zero;
        if (!IsLockedOut)
            return;
        Error = VaultService.LockoutText(left);
        // The timer is created once and reused by later lockouts; OnDisappearing stops it and the
        // next lockout check restarts it.
        if (timer == null)
        {
            timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (_, _) =>
            {
                var rest = vault.LockoutLeft();
                if (rest <= TimeSpan.Zero)
                {
                    timer.Stop();
                    IsLockedOut = false;
                    Error = "";
                }
                else
                    Error = VaultService.LockoutText(rest);
            };
        }

        timer.Start();
    }
}
