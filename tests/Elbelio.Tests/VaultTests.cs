/*
 * Covers the vault's unlock side: master password setup, lockout after wrong passwords that lasts
 * across restarts, manual and automatic locking, password change, wiping and Windows Hello. Enter
 * checks that the password field is shown, types the password and runs the unlock command. Wait
 * sleeps in real time and then pumps the host so that timers that fell due run. PassTime rewrites
 * the fail_until deadline stored in vault.db, so a lockout appears to have aged without waiting
 * for it.
 */
using Elbelio.Host;
using Elbelio.Models;
using Elbelio.Services;
using Elbelio.ViewModels;
using Elbelio.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Elbelio.Tests;

public class VaultTests
{
    const string NewMaster = "Staple-Orbit-Lantern-47";


    /// <summary>
    /// Single throws unless exactly one view of that type in the page's visual tree matches.
    /// </summary>
    static T View<T>(HeadlessHost host, Func<T, bool> match) where T : Element =>
        host.Page!.GetVisualTreeDescendants().OfType<T>().Single(match);

    static Button BioButton(HeadlessHost host) => View<Button>(host, b => b.Text == "Open with biometrics");

    /// <summary>Types the password on UnlockPage and taps «Unlock».</summary>
    static UnlockViewModel Enter(HeadlessHost host, string password)
    {
        var unlock = App.Vm<UnlockViewModel>(host);
        // Enter fails when the page has hidden the password field's container.
        Assert.True(((VisualElement)host.Page!.FindByName<Entry>("PasswordEntry").Parent).IsVisible);
        unlock.Password = password;
        host.Run(() => unlock.UnlockCommand.ExecuteAsync(null));
        return unlock;
    }

    /// <summary>Lets that many seconds pass, then runs what fell due.</summary>
    static void Wait(HeadlessHost host, double seconds)
    {
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        // Timers that fell due during the sleep run only when the host is pumped.
        host.Pump();
    }

    /// <summary>Moves the lockout deadline stored in vault.db back, as the clock passing that long would.</summary>
    static void PassTime(string folder, TimeSpan time)
    {
        // Pooling=False makes disposing the connection really close the database file instead of
        // keeping it in the pool.
        using var db = new SqliteConnection("Data Source=" + Path.Combine(folder, "vault.db") + ";Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        // Value holds the deadline's ticks as text inside a blob, so it is read as text, then as
        // an integer, reduced and written back as a blob. Twenty-five seconds subtract 250,000,000
        // ticks.
        cmd.CommandText = "update Meta set Value = cast(cast(cast(Value as text) as integer) - $t as blob) where Key = 'fail_until'";
        cmd.Parameters.AddWithValue("$t", time.Ticks);
        // Exactly one row must change, so the deadline has to be stored already.
        Assert.Equal(1, cmd.ExecuteNonQuery());
    }

    [Fact]
    public void SetupHintsAsksAboutAWeakPasswordAndCreatesTheVault()
    {
        using var host = App.Start();
        var setup = App.Vm<SetupViewModel>(host);
        setup.Password = "qwe";
        // Three characters against a minimum of eight leave «Еще 5 симв.».
        Assert.Equal("Еще 5 симв. минимум", setup.Hint);
        setup.Password = "qwertyui";
        setup.Confirm = "qwertyuu";
        Assert.Equal("Пароли не совпадают", setup.Hint);
        Assert.False(setup.CanCreate);
        setup.Confirm = "qwertyui";
        Assert.Equal(setup.Strength.Text, setup.Hint);
        // Once both fields match, the hint shows the strength text; level 2 or below counts as
        // weak.
        Assert.True(setup.Strength.Level <= 2);
        host.Answers.Enqueue("Изменить");
        host.Run(() => setup.CreateCommand.ExecuteAsync(null));
        Assert.StartsWith("Слабый пароль:", host.Asked.Single());
        Assert.IsType<SetupPage>(host.Page);
        // Answering «Изменить» to the weak-password question keeps the setup page and writes no
        // vault file.
        Assert.False(File.Exists(Path.Combine(host.DataFolder, "vault.db")));

        setup.Password = setup.Confirm = App.Master;
        Assert.True(setup.Strength.Level > 2);
        // «Не сейчас» declines the Windows Hello offer that follows creation.
        host.Answers.Enqueue("Не сейчас");
        host.Run(() => setup.CreateCommand.ExecuteAsync(null));
        Assert.IsType<MainPage>(host.Page);
        Assert.True(App.Vault(host).IsUnlocked);
        Assert.True(File.Exists(Path.Combine(host.DataFolder, "vault.db")));
    }

    [Fact]
    public void WrongPasswordsLockOutUntilTheWaitEndsEvenAcrossARestart()
    {
        var folder = App.NewFolder();
        App.Created(folder).Dispose();
        using (var host = App.Start(folder))
        {
            var unlock = Enter(host, "Wrong-Password-1");
            Assert.Equal("Неверный пароль", unlock.Error);
            // Attempts two to four are still refused without a lockout.
            for (var i = 2; i <= 4; i++) Enter(host, "Wrong-Password-" + i);
            Assert.False(unlock.IsLockedOut);
            Enter(host, "Wrong-Password-5");
            // The fifth wrong password starts a 30-second lockout and disables the Unlock button.
            Assert.Equal(VaultService.LockoutText(TimeSpan.FromSeconds(30)), unlock.Error);
            Assert.False(View<Button>(host, b => b.Text == "Unlock").IsEnabled);
        }

        using var again = App.Start(folder);
        // After the restart even the right password is refused, because the deadline is read from
        // vault.db.
        var vm = Enter(again, App.Master);
        Assert.IsType<UnlockPage>(again.Page);
        Assert.True(vm.IsLockedOut);
        Assert.StartsWith("Слишком много попыток. Подождите", vm.Error);
        // Moving the deadline 25 s back and pumping leaves about 5 s, and the error shows whatever
        // time the vault reports as left.
        PassTime(folder, TimeSpan.FromSeconds(25));
        Wait(again, 1.1);
        Assert.Equal(VaultService.LockoutText(App.Vault(again).LockoutLeft()), vm.Error);
        Assert.False(View<Button>(again, b => b.Text == "Unlock").IsEnabled);
        // Another 5 s ends the lockout: the error clears and Unlock is enabled again.
        PassTime(folder, TimeSpan.FromSeconds(5));
        Wait(again, 1.1);
        Assert.False(vm.IsLockedOut);
        Assert.Equal("", vm.Error);
        Assert.True(View<Button>(again, b => b.Text == "Unlock").IsEnabled);
        Enter(again, App.Master);
        Assert.IsType<MainPage>(again.Page);
    }

    [Fact]
    public void LockAndAutoLockOnStop()
    {
        using var host = App.Created();
        var vault = App.Vault(host);
        App.Vm<MainViewModel>(host).LockCommand.Execute(null);
        host.Pump();
        Assert.IsType<UnlockPage>(host.Page);
        Assert.False(vault.IsUnlocked);

        Enter(host, App.Master);
        // AutoLockIndex 0 locks as soon as the host stops.
        App.Go<SettingsViewModel>(host, "settings").AutoLockIndex = 0;
        host.Stop();
        Assert.IsType<UnlockPage>(host.Page);
        Assert.False(vault.IsUnlocked);

        host.Resume();
        Enter(host, App.Master);
        // With a one-second delay, stopping leaves the vault open; resuming after 1.1 s finds it
        // locked.
        AppSettings.AutoLockSeconds = 1;
        host.Stop();
        Assert.True(vault.IsUnlocked);
        Wait(host, 1.1);
        host.Resume();
        Assert.IsType<UnlockPage>(host.Page);
        Assert.False(vault.IsUnlocked);

        Enter(host, App.Master);
        // While an external dialog is flagged, a stop and resume past the delay does not lock. The
        // finally block resets the static flag even if the block throws.
        Elbelio.App.ExternalDialog = true;
        try
        {
            host.Stop();
            Wait(host, 1.1);
            host.Resume();
        }
        finally { Elbelio.App.ExternalDialog = false; }
        Assert.IsType<MainPage>(host.Page);
        Assert.True(vault.IsUnlocked);
    }

    [Fact]
    public void ChangePasswordNeedsTheCurrentOneAndKeepsTheRecords()
    {
        var folder = App.NewFolder();
        using (var host = App.Created(folder))
        {
            App.Vault(host).SaveItem(new VaultItem
            {
                Title = "Почта",
                Fields = [new VaultField { Label = "Пароль", Type = FieldType.Password, Value = "mail-secret" }],
            });
            var change = App.Go<ChangePasswordViewModel>(host, "password");
            change.OldPassword = "Not-The-Master";
            change.NewPassword = change.Confirm = NewMaster;
            host.Run(() => change.SaveCommand.ExecuteAsync(null));
            // A wrong current password only shows a message and keeps the typed new password.
            Assert.Contains(host.Shown, s => s.Contains("Текущий пароль указан неверно"));
            Assert.Equal(NewMaster, change.NewPassword);
            change.OldPassword = App.Master;
            host.Run(() => change.SaveCommand.ExecuteAsync(null));
            // On success the fields are cleared and the main page returns.
            Assert.Equal("", change.NewPassword);
            Assert.IsType<MainPage>(host.Page);
        }

        using var again = App.Start(folder);
        // After the restart the old master is refused, while the new one opens the records with
        // their values intact.
        Assert.Equal("Неверный пароль", Enter(again, App.Master).Error);
        Enter(again, NewMaster);
        Assert.IsType<MainPage>(again.Page);
        Assert.Equal("mail-secret", App.Vault(again).Items.Single(i => i.Title == "Почта").Fields[0].Value);
    }

    [Fact]
    public void WipeTakesTheWordУДАЛИТЬ()
    {
        using var host = App.Created();
        var db = Path.Combine(host.DataFolder, "vault.db");
        var backups = Path.Combine(host.DataFolder, "autobackup");
        // Writing a copy makes the autobackup folder exist, so the wipe has something to remove.
        BackupStorage.Write("Elbelio_auto_2026-01-01_120000.elbelio", [1, 2, 3]);
        AppSettings.AutoLockSeconds = 300;
        var settings = App.Go<SettingsViewModel>(host, "settings");

        host.Answers.Enqueue("Продолжить");
        // The confirmation word is compared exactly, so lowercase «удалить все» cancels and
        // nothing is removed or reset.
        host.Answers.Enqueue("удалить все");
        host.Run(() => settings.WipeCommand.ExecuteAsync(null));
        Assert.True(File.Exists(db) && Directory.Exists(backups));
        Assert.Equal(300, AppSettings.AutoLockSeconds);
        Assert.IsType<SettingsPage>(host.Page);

        host.Answers.Enqueue("Продолжить");
        host.Answers.Enqueue("УДАЛИТЬ");
        host.Run(() => settings.WipeCommand.ExecuteAsync(null));
        // The exact word removes vault.db and the copies, resets the auto-lock delay to 60 seconds
        // and returns to SetupPage.
        Assert.False(File.Exists(db) || Directory.Exists(backups));
        Assert.Equal(60, AppSettings.AutoLockSeconds);
        Assert.IsType<SetupPage>(host.Page);
    }

    [Fact]
    public void WindowsHelloUnlocksUntilTurnedOffOrItsKeyIsGone()
    {
        var folder = App.NewFolder();
        using (var host = App.Start(folder))
        {
            var setup = App.Vm<SetupViewModel>(host);
            setup.Password = setup.Confirm = App.Master;
            // «Включить» accepts the Hello offer after creation, and the two OKs answer the Hello
            // prompts that follow.
            foreach (var answer in new[] { "Включить", "OK", "OK" }) host.Answers.Enqueue(answer);
            host.Run(() => setup.CreateCommand.ExecuteAsync(null));
            Assert.Contains(host.Asked, q => q.Contains("Вход через Windows Hello"));
            // Enabling Hello stores a BioBlob in the vault.
            Assert.NotNull(App.Vault(host).BioBlob);
        }

        using (var host = App.Start(folder))
        {
            // Windows Hello is asked as soon as UnlockPage opens; cancelled, the page stays with its password field.
            Assert.True(BioButton(host).IsVisible);
            Wait(host, 0.5);
            Assert.Contains("hello: Windows Hello (Elbelio) [OK | Отмена]", host.Asked);
            Assert.True(((VisualElement)host.Page!.FindByName<Entry>("PasswordEntry").Parent).IsVisible);
            // A new run keeps the key that the first made, and answering the prompt unlocks.
            host.Answers.Enqueue("OK");
            host.Run(() => App.Vm<UnlockViewModel>(host).BioCommand.ExecuteAsync(null));
            Assert.IsType<MainPage>(host.Page);

            // The periodic check is due: the password is required and Hello is not offered,
            // until three wrong passwords show its button again.
            AppSettings.PasswordCheckDays = 7;
            AppSettings.LastPasswordEntry = DateTime.Now.AddDays(-8);
            App.Vm<MainViewModel>(host).LockCommand.Execute(null);
            Wait(host, 0.5);
            Assert.False(BioButton(host).IsVisible);
            var unlock = Enter(host, "Wrong-Password-1");
            Enter(host, "Wrong-Password-2");
            // Two wrong passwords are not enough to offer Hello again.
            Assert.False(unlock.ShowBio);
            Enter(host, "Wrong-Password-3");
            Assert.True(BioButton(host).IsVisible);
            host.Answers.Enqueue("OK");
            host.Run(() => unlock.BioCommand.ExecuteAsync(null));
            Assert.IsType<MainPage>(host.Page);

            var settings = App.Go<SettingsViewModel>(host, "settings");
            // Turning biometrics off clears the stored blob, so the next lock offers only the
            // password.
            settings.BioEnabled = false;
            host.Pump();
            Assert.Null(App.Vault(host).BioBlob);
            host.Run(() => settings.BackCommand.ExecuteAsync(null));
            App.Vm<MainViewModel>(host).LockCommand.Execute(null);
            Wait(host, 0.5);
            Assert.False(BioButton(host).IsVisible);
            Enter(host, App.Master);
            host.Answers.Enqueue("OK");
            host.Answers.Enqueue("OK");
            // Turning it back on again needs two confirmed prompts and stores a new blob.
            App.Go<SettingsViewModel>(host, "settings").BioEnabled = true;
            host.Pump();
            Assert.NotNull(App.Vault(host).BioBlob);
        }

        // With the platform key deleted, the next start reports Hello as turned off, hides it and
        // clears the blob, while the password still unlocks.
        Windows.Security.Credentials.KeyCredentialManager.DeleteAsync("Elbelio");
        using var last = App.Start(folder);
        var vm = App.Vm<UnlockViewModel>(last);
        Wait(last, 0.5);
        Assert.Contains(last.Shown, s => s.Contains("Windows Hello") && s.Contains("отключен"));
        Assert.False(vm.ShowBio);
        Assert.Null(App.Vault(last).BioBlob);
        Enter(last, App.Master);
        Assert.IsType<MainPage>(last.Page);
    }
}
