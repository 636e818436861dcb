/*
 * Follows the start path: a fresh data folder opens SetupPage, a created vault leaves vault.db and
 * opens UnlockPage on the next start, and unlocking lands on MainPage. The theory opens each
 * listed route from a created vault and checks that the page shown answers to it.
 */
using Elbelio.Views;

namespace Elbelio.Tests;

public class StartTests
{
    [Fact]
    public void NewVaultIsCreatedThenUnlockedAfterRestart()
    {
        var folder = App.NewFolder();
        using (var host = App.Start(folder))
        {
            Assert.IsType<SetupPage>(host.Page);
        }
        App.Created(folder).Dispose();
        Assert.True(File.Exists(Path.Combine(folder, "vault.db")));

        using (var again = App.Start(folder))
        {
            Assert.IsType<UnlockPage>(again.Page);
        }
        using var unlocked = App.Unlocked(folder);
        Assert.IsType<MainPage>(unlocked.Page);
    }

    [Theory]
    [InlineData("item"), InlineData("edit"), InlineData("newitem"), InlineData("generator"), InlineData("settings"),
     InlineData("templates"), InlineData("backup"), InlineData("password"), InlineData("folderedit"), InlineData("info"),
     InlineData("audit")]
    public void EveryRouteOpens(string route)
    {
        using var host = App.Created();
        host.Run(() => Shell.Current.GoToAsync(route));
        Assert.Equal(route, Routing.GetRoute(host.Page));
    }
}
