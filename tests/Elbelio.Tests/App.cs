using Elbelio.Host;
using Elbelio.Services;
using Elbelio.ViewModels;
using Elbelio.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Elbelio.Tests;

/// <summary>Starts Elbelio through the headless host on a data folder of its own, as Program.Main does.</summary>
public static class App
{
    public const string Master = "Correct-Horse-Battery-9";

    public static string NewFolder() => Directory.CreateTempSubdirectory("elbelio-").FullName;

    public static HeadlessHost Start(string? folder = null)
    {
        var host = new HeadlessHost(folder ?? NewFolder());
        host.Open();
        return host;
    }

    /// <summary>Creates the vault on SetupPage, declines Windows Hello, and returns with MainPage shown.</summary>
    public static HeadlessHost Created(string? folder = null)
    {
        var host = Start(folder);
        var setup = Vm<SetupViewModel>(host);
        setup.Password = setup.Confirm = Master;
        host.Answers.Enqueue("Не сейчас");
        host.Run(() => setup.CreateCommand.ExecuteAsync(null));
        Assert.IsType<MainPage>(host.Page);
        return host;
    }

    /// <summary>Unlocks a vault made earlier in the folder with the master password.</summary>
    public static HeadlessHost Unlocked(string folder)
    {
        var host = Start(folder);
        var unlock = Vm<UnlockViewModel>(host);
        unlock.Password = Master;
        host.Run(() => unlock.UnlockCommand.ExecuteAsync(null));
        return host;
    }

    public static VaultService Vault(HeadlessHost host) => host.Services.GetRequiredService<VaultService>();

    public static T Vm<T>(HeadlessHost host) => (T)host.Page!.BindingContext;

    /// <summary>Navigates the shell as the app does and returns the page's view model.</summary>
    public static T Go<T>(HeadlessHost host, string route)
    {
        host.Run(() => Shell.Current.GoToAsync(route));
        return Vm<T>(host);
    }
}
