/*
 * Chooses the first page from whether the vault already exists and swaps the window's root page
 * between setup, unlock and the main shell. It also locks the vault after the app has been in the
 * background too long. On Stopped it records the time and whether an external dialog was open,
 * then starts a cancellable timer. On Resumed it cancels that timer and locks if the elapsed time
 * already reached the delay, so the rule holds even when the timer has not run. LockDelay supplies
 * the delay for both paths.
 */
using Microsoft.Extensions.DependencyInjection;
using Elbelio.Services;
using Elbelio.Views;

namespace Elbelio;

public partial class App : Application
{
    /// <summary>Délai minimal de verrouillage quand l'application est passée en arrière-plan pendant une boîte de dialogue externe.</summary>
    private const int DialogLockSeconds = 300;

    private readonly VaultService vault;
    private readonly IServiceProvider services;
    private Window? window;
    /// <summary>
    /// Captured at stop time so that LockDelay gives the same answer in the timer and on resume.
    /// </summary>
    private bool stoppedInDialog;
    private CancellationTokenSource? lockTimer;
    /// <summary>
    /// MaxValue marks "not stopped": now minus MaxValue is negative, so a Resumed with no recorded
    /// stop never reaches the lock threshold, even with a zero delay.
    /// </summary>
    private DateTime stoppedAt = DateTime.MaxValue;

    public static bool IsForeground { get; private set; }

    /// <summary>
    /// Read only once, when Stopped fires, to choose the longer dialog delay.
    /// </summary>
    public static bool ExternalDialog { get; set; }

    public static new App Current => (App)Application.Current!;

    public App(VaultService vault, IServiceProvider services)
    {
        InitializeComponent();
        this.vault = vault;
        this.services = services;
        UserAppTheme = AppSettings.ToAppTheme(AppSettings.Theme);
        RequestedThemeChanged += (_, _) => ApplySystemBars();
        CommonPasswords.LoadAsync();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // An existing vault leads to the unlock page; otherwise the user starts at setup.
        Page page = vault.IsCreated
            ? services.GetRequiredService<UnlockPage>()
            : services.GetRequiredService<SetupPage>();
        Window created = new(page);
        window = created;
        created.Created += (_, _) => ApplySystemBars();
        created.Activated += OnActivated;
        created.Resumed += OnResumed;
        created.Stopped += OnStopped;
        created.Width = 520;
        created.Height = 900;
        created.MinimumWidth = 400;
        created.MinimumHeight = 560;
        created.Title = "Elbelio";
        created.Destroying += (_, _) => PlatformHelper.ClearOnExit();
        return created;
    }

    public void ShowMain()
    {
        SetRoot(services.GetRequiredService<AppShell>());
        AutoBackup.RunIfDue(vault);
    }

    public void ReloadFonts()
    {
        SetRoot(services.GetRequiredService<AppShell>());
        // Dispatched so the route is requested after the new shell has become the root page.
        Dispatcher.Dispatch(async () => await Shell.Current.GoToAsync("settings", false));
    }

    public void ShowSetup()
    {
        SetRoot(services.GetRequiredService<SetupPage>());
    }

    public void Lock()
    {
        // Cancels any pending background timer so it cannot fire after this explicit lock.
        lockTimer?.Cancel();
        vault.Lock();
        PlatformHelper.ClearCopied();
        SetRoot(services.GetRequiredService<UnlockPage>());
    }

    public void SetTheme(int theme)
    {
        AppSettings.Theme = theme;
        UserAppTheme = AppSettings.ToAppTheme(theme);
        ApplySystemBars();
    }

    private void SetRoot(Page page)
    {
        // Before CreateWindow runs there is no window, and page changes are dropped.
        if (window != null)
        {
            window.Page = page;
        }
    }

    private void ApplySystemBars()
    {
        MainThread.BeginInvokeOnMainThread(() => PlatformHelper.ApplySystemBars(RequestedTheme == AppTheme.Dark));
    }

    private void OnStopped(object? sender, EventArgs e)
    {
        IsForeground = false;
        // A locked vault needs no timer, and stoppedAt is left untouched.
        if (!vault.IsUnlocked)
        {
            return;
        }

        stoppedAt = DateTime.UtcNow;
        stoppedInDialog = ExternalDialog;
        // For example, AutoLockSeconds 60 while an external dialog is open gives 300; a setting of
        // 0 with no dialog locks at once.
        int delay = LockDelay();
        if (delay <= 0)
        {
            Lock();
            return;
        }

        // A second stop without a resume replaces the earlier timer instead of running two.
        lockTimer?.Cancel();
        lockTimer = new CancellationTokenSource();
        Task.Delay(TimeSpan.FromSeconds(delay), lockTimer.Token).ContinueWith(t =>
        {
            // Cancellation means a resume or lock came first; Lock runs on the main thread because
            // it replaces the window page.
            if (!t.IsCanceled)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Checked again because the vault may have been locked between the timer
                    // firing and this callback.
                    if (vault.IsUnlocked)
                    {
                        Lock();
                    }
                });
            }
        }, TaskScheduler.Default);
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        IsForeground = true;
        if (window?.Page is UnlockPage unlock)
        {
            unlock.AutoBio();
        }
    }

    private void OnResumed(object? sender, EventArgs e)
    {
        lockTimer?.Cancel();
        // For example, stopped 100 seconds ago with a 60-second delay gives 100 >= 60, so the
        // vault locks.
        TimeSpan elapsed = DateTime.UtcNow - stoppedAt;
        // Reset so that a later resume without a stop measures a negative time.
        stoppedAt = DateTime.MaxValue;
        if (vault.IsUnlocked && elapsed.TotalSeconds >= LockDelay())
        {
            Lock();
        }
    }

    private int LockDelay()
    {
        // A negative setting counts as 0, which means an immediate lock.
        int delay = Math.Max(AppSettings.AutoLockSeconds, 0);
        if (!stoppedInDialog)
        {
            return delay;
        }
        return Math.Max(delay, DialogLockSeconds);
    }
}
