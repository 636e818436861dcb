/*
 * Maps the route names used in Shell navigation, such as the "settings" route that App.ReloadFonts
 * opens, to their page types. The registration sits in a static constructor, so it runs once
 * before the first AppShell is built, even though the container creates a new shell on each
 * resolve.
 */
using Elbelio.Views;

namespace Elbelio;

public partial class AppShell : Shell
{
    static AppShell()
    {
        Routing.RegisterRoute("item", typeof(ItemPage));
        Routing.RegisterRoute("edit", typeof(EditPage));
        Routing.RegisterRoute("newitem", typeof(NewItemPage));
        Routing.RegisterRoute("generator", typeof(GeneratorPage));
        Routing.RegisterRoute("settings", typeof(SettingsPage));
        Routing.RegisterRoute("templates", typeof(TemplatesPage));
        Routing.RegisterRoute("backup", typeof(BackupPage));
        Routing.RegisterRoute("password", typeof(ChangePasswordPage));
        Routing.RegisterRoute("folderedit", typeof(FolderEditPage));
        Routing.RegisterRoute("info", typeof(InfoPage));
        Routing.RegisterRoute("audit", typeof(AuditPage));
    }

    public AppShell()
    {
        InitializeComponent();
    }
}
