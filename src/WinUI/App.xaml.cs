/*
 * WinUI host application: loads its XAML, then hands MAUI app creation to MauiProgram.
 */
using Microsoft.UI.Xaml;

namespace Elbelio.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        this.InitializeComponent();
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
