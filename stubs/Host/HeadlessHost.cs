// Stand-in for Elbelio's WinUI head (src/WinUI: MauiWinUIApplication, its window and the dialogs
// WinUI shows) and for the user at the Windows desktop: starts the app without a screen, gives its
// window and pages handlers, and takes every answer from one answer source.
using System.Collections.Concurrent;
using System.Reflection;
using Elbelio.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Storage;

namespace Elbelio.Host;

/// <summary>
/// Runs Elbelio as its WinUI head does on Windows, with the thread that creates the host as the
/// main thread: work posted to it runs when that thread calls <see cref="Pump"/> or <see cref="Run"/>.
/// Every question the app asks takes the next of <see cref="Answers"/>; what it shows without
/// asking goes to <see cref="Shown"/>.
/// </summary>
public sealed class HeadlessHost : IDisposable
{
    readonly HostDispatcher dispatcher = new();
    readonly SynchronizationContext? previousContext = SynchronizationContext.Current;
    MauiApp? app;
    IServiceScope? windowScope;
    Window? window;
    volatile bool waitForAnswers;

    /// <summary>Sets up the main thread and the Windows services; the data folder defaults to ELBELIO_DATA, else the user's local data.</summary>
    public HeadlessHost(string? dataFolder = null)
    {
        DataFolder = Directory.CreateDirectory(dataFolder ?? Environment.GetEnvironmentVariable("ELBELIO_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elbelio")).FullName;
        SynchronizationContext.SetSynchronizationContext(dispatcher);
        DispatcherProvider.SetCurrent(dispatcher);
        Install(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(DataFolder, "preferences.json")));
        Install(typeof(FileSystem), "SetCurrent", new HostFileSystem(DataFolder));
        Install(typeof(FilePicker), "SetDefault", new HostFilePicker(this));
        Install(typeof(Launcher), "SetDefault", new HostLauncher(this));
        Install(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        HostHook.Ask = (kind, text) => Ask(kind + ": " + text);
        HostHook.Show = Show;
        HostHook.Folder = DataFolder;
    }

    public string DataFolder { get; }

    /// <summary>Answers to the questions still to come, in order: a button's text presses it, other text is typed or picked.</summary>
    public ConcurrentQueue<string> Answers { get; } = new();

    /// <summary>Every question asked, as printed.</summary>
    public List<string> Asked { get; } = [];

    /// <summary>Everything shown without asking: toasts, one-button alerts, opened links.</summary>
    public List<string> Shown { get; } = [];

    /// <summary>When set, a question with no answer queued waits for one; otherwise it is dismissed at once.</summary>
    public bool WaitForAnswers { get => waitForAnswers; set => waitForAnswers = value; }

    /// <summary>Where questions (with "? ") and shown texts are written as they come.</summary>
    public Action<string> Print { get; set; } = _ => { };

    public IServiceProvider Services => app!.Services;

    public Window Window => window!;

    /// <summary>The page the user sees: Shell's current page, or the window's page.</summary>
    public Page? Page => window?.Page is Shell shell ? shell.CurrentPage : window?.Page;

    /// <summary>Starts the app and opens its window, as the WinUI head does at launch.</summary>
    public void Open()
    {
        app = MauiProgram.CreateMauiApp();
        windowScope = app.Services.CreateScope();
        var context = new MauiContext(new WindowServices(windowScope.ServiceProvider, new()
        {
            ["Microsoft.Maui.Controls.DisplayAlert"] = (Func<Page, AlertArguments, Task<bool>>)((_, a) => Task.FromResult(Alert(a))),
            ["Microsoft.Maui.Controls.DisplayActionSheet"] = (Func<Page, ActionSheetArguments, Task<string?>>)((_, a) => Task.FromResult(Sheet(a))),
            ["Microsoft.Maui.Controls.DisplayPrompt"] = (Func<Page, PromptArguments, Task<string?>>)((_, a) => Task.FromResult(Prompt(a))),
        }));
        var application = (Application)app.Services.GetRequiredService<IApplication>();
        application.PageAppearing += (_, page) => page.IsPlatformEnabled = true;
        window = (Window)((IApplication)application).CreateWindow(new ActivationState(context));
        var handler = new HeadlessWindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        // MAUI subscribes the window's dialogs once its page has a handler, so each new root page gets one.
        GiveHandler(window.Page, context);
        window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page)) GiveHandler(window.Page, context);
        };
        app.Services.GetRequiredService<ILifecycleEventService>().InvokeEvents<WindowsLifecycle.OnWindowCreated>(
            nameof(WindowsLifecycle.OnWindowCreated), created => created((Microsoft.UI.Xaml.Window)handler.PlatformView!));
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        Pump();
    }

    /// <summary>Runs the posted work and due timer ticks, and what they post, until none is due; first waits up to <paramref name="wait"/> for some.</summary>
    public void Pump(TimeSpan wait = default)
    {
        dispatcher.Wait(wait);
        while (dispatcher.RunNext()) { }
    }

    /// <summary>Starts <paramref name="work"/> on the main thread and pumps until it completes (at most a minute), then drains what it left.</summary>
    public void Run(Func<Task> work)
    {
        Task task = work();
        DateTime limit = DateTime.UtcNow.AddMinutes(1);
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow > limit) throw new TimeoutException("The work did not complete within a minute.");
            Pump(TimeSpan.FromMilliseconds(100));
        }
        Pump();
        task.GetAwaiter().GetResult();
    }

    /// <summary>The window is minimised: Windows deactivates it, then stops it.</summary>
    public void Stop()
    {
        ((IWindow)Window).Deactivated();
        ((IWindow)Window).Stopped();
        Pump();
    }

    /// <summary>The window is restored: Windows resumes it, then activates it.</summary>
    public void Resume()
    {
        ((IWindow)Window).Resumed();
        ((IWindow)Window).Activated();
        Pump();
    }

    /// <summary>Closes the window and stops the main thread's dispatcher.</summary>
    public void Dispose()
    {
        if (window?.Handler != null) ((IWindow)window).Destroying();
        Pump();
        windowScope?.Dispose();
        app?.Dispose();
        DispatcherProvider.SetCurrent(null);
        SynchronizationContext.SetSynchronizationContext(previousContext);
    }

    /// <summary>The answer source: the next queued answer, or null when there is none (a dismissed dialog).</summary>
    internal string? Ask(string question)
    {
        lock (Asked) Asked.Add(question);
        Print("? " + question);
        string? answer;
        while (!Answers.TryDequeue(out answer))
        {
            if (!WaitForAnswers) return null;
            Thread.Sleep(20);
        }
        return answer;
    }

    internal void Show(string text)
    {
        lock (Shown) Shown.Add(text);
        Print(text);
    }

    /// <summary>A two-button alert is true when the answer is its accept button's text; a one-button alert only shows.</summary>
    bool Alert(AlertArguments a)
    {
        if (a.Accept == null)
        {
            Show(a.Title + ": " + a.Message);
            return false;
        }
        return Ask($"{a.Title}: {a.Message} [{a.Accept} | {a.Cancel}]") == a.Accept;
    }

    string? Sheet(ActionSheetArguments a) =>
        Ask($"{a.Title} [{string.Join(" | ", a.Buttons.Append(a.Destruction).Append(a.Cancel).Where(b => b != null))}]");

    /// <summary>The answer is the text typed and accepted; the cancel button's text (or no answer) cancels.</summary>
    string? Prompt(PromptArguments a) =>
        Ask($"{a.Title}: {a.Message} [{a.InitialValue}]") is { } text && text != a.Cancel ? text : null;

    static void GiveHandler(Page? page, IMauiContext context)
    {
        if (page == null || page.Handler != null) return;
        var handler = new HeadlessViewHandler();
        handler.SetMauiContext(context);
        page.Handler = handler;
        if (page is Shell shell)
        {
            // Shell's Windows handler creates the page of the content it shows.
            ShowContent(shell);
            shell.Navigated += (_, _) => ShowContent(shell);
        }
    }

    static void ShowContent(Shell shell) =>
        (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();

    /// <summary>Essentials keeps its implementations behind internal setters.</summary>
    static void Install(Type essential, string setter, object implementation) =>
        essential.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    /// <summary>The window scope's services plus the dialog delegates MAUI looks up by key.</summary>
    sealed class WindowServices(IServiceProvider services, Dictionary<string, object> dialogs) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey is string key && dialogs.TryGetValue(key, out var dialog)
                ? dialog
                : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No {serviceType} for key {serviceKey}.");
    }

    /// <summary>The window's handler; its platform view is the Windows stand-in's window.</summary>
    sealed class HeadlessWindowHandler : WindowHandler
    {
        protected override object CreatePlatformElement() => new Microsoft.UI.Xaml.Window();
    }

    /// <summary>A page's handler with nothing to draw on.</summary>
    sealed class HeadlessViewHandler() : ViewHandler<IView, object>(ViewMapper)
    {
        protected override object CreatePlatformView() => new();
    }
}
