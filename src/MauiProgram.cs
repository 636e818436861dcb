/*
 * Builds the MAUI app in one pass: it adds fonts, hooks window creation on Windows to
 * PlatformHelper.ApplySecureFlag, fills the service container, and appends handler mappings before
 * building. VaultService and BiometricService are singletons, so every page and view model shares
 * one vault state. Pages, view models and the shell are transient, so each time App resolves one,
 * for example when ShowMain, Lock or ReloadFonts sets a root page, a fresh instance is created.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;
using Elbelio.Services;
using Elbelio.ViewModels;
using Elbelio.Views;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;

namespace Elbelio;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        MauiAppBuilder builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>().ConfigureFonts(fonts =>
        {
            fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            // The icon font is registered under the alias "Icons", the name used to refer to it.
            fonts.AddFont("MaterialIconsRound-Regular.otf", "Icons");
        });
        builder.ConfigureLifecycleEvents(events =>
        {
            // Hooked only through the Windows lifecycle builder, so it runs each time a native
            // window is created there.
            events.AddWindows(windows => windows.OnWindowCreated(PlatformHelper.ApplySecureFlag));
        });

        IServiceCollection services = builder.Services;
        // A single shared instance keeps one lock and unlock state across App and all pages.
        services.AddSingleton<VaultService>();
        services.AddSingleton<BiometricService>();
        // Transient, so ReloadFonts and ShowMain each get a new shell rather than reusing the old
        // one.
        services.AddTransient<AppShell>();
        services.AddTransient<SetupPage>();
        services.AddTransient<SetupViewModel>();
        services.AddTransient<UnlockPage>();
        services.AddTransient<UnlockViewModel>();
        services.AddTransient<MainPage>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<ItemPage>();
        services.AddTransient<ItemViewModel>();
        services.AddTransient<EditPage>();
        services.AddTransient<EditViewModel>();
        services.AddTransient<NewItemPage>();
        services.AddTransient<NewItemViewModel>();
        services.AddTransient<GeneratorPage>();
        services.AddTransient<GeneratorViewModel>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<TemplatesPage>();
        services.AddTransient<TemplatesViewModel>();
        services.AddTransient<AuditPage>();
        services.AddTransient<AuditViewModel>();
        services.AddTransient<BackupPage>();
        services.AddTransient<BackupViewModel>();
        services.AddTransient<ChangePasswordPage>();
        services.AddTransient<ChangePasswordViewModel>();
        services.AddTransient<FolderEditPage>();
        services.AddTransient<FolderEditViewModel>();

        // The mappers are changed before Build, so the handlers created later already carry the
        // appended mapping.
        ConfigureHandlers();
        return builder.Build();
    }

    /// <summary>Désactive les aides de saisie natives des champs texte et des listes.</summary>
    private static void ConfigureHandlers()
    {
        // The shared "Elbelio" key appends to the default mappers, so every Entry, Editor and
        // Picker gets the change without a custom control.
        Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("Elbelio", (handler, _) => WinInput.Plain(handler.PlatformView as FrameworkElement));
        // The "as" cast hands WinInput.Plain a null whenever the platform view is not a
        // FrameworkElement.
        Microsoft.Maui.Handlers.EditorHandler.Mapper.AppendToMapping("Elbelio", (handler, _) => WinInput.Plain(handler.PlatformView as FrameworkElement));
        Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping("Elbelio", (handler, _) => WinInput.Plain(handler.PlatformView as FrameworkElement));
    }
}
