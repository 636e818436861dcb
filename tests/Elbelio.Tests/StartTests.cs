using Elbelio.Services;
using Elbelio.ViewModels;
using Elbelio.Views;
using Microsoft.Extensions.DependencyInjection;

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

    [Fact]
    public void PickerPagesOpen()
    {
        using var host = App.Created();
        var vault = host.Services.GetRequiredService<VaultService>();
        var folder = FolderPickerViewModel.PickAsync(vault, "Переместить", "Сюда", "");
        host.Pump();
        Assert.IsType<FolderPickerPage>(host.Page);
        Assert.False(folder.IsCompleted);
        var icon = IconPickerViewModel.PickAsync("", Colors.Gray);
        host.Pump();
        Assert.IsType<IconPickerPage>(host.Page);
        Assert.False(icon.IsCompleted);
    }
}
