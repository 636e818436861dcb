// Stand-in for the Windows-only part of MAUI's Microsoft.Maui.LifecycleEvents (AddWindows, OnWindowCreated).
// As in MAUI's Windows build, the delegate is registered on the lifecycle builder under its event name, so
// the host raises it through ILifecycleEventService when it creates the window.
namespace Microsoft.Maui.LifecycleEvents;

public static class WindowsLifecycle
{
    public delegate void OnWindowCreated(global::Microsoft.UI.Xaml.Window window);
}

public interface IWindowsLifecycleBuilder : ILifecycleBuilder { }

public static class WindowsLifecycleExtensions
{
    public static ILifecycleBuilder AddWindows(this ILifecycleBuilder builder, Action<IWindowsLifecycleBuilder> configureDelegate)
    {
        configureDelegate?.Invoke(new LifecycleBuilder(builder));
        return builder;
    }

    private sealed class LifecycleBuilder(ILifecycleBuilder builder) : IWindowsLifecycleBuilder
    {
        public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
    }
}

public static class WindowsLifecycleBuilderExtensions
{
    public static IWindowsLifecycleBuilder OnWindowCreated(this IWindowsLifecycleBuilder lifecycle, WindowsLifecycle.OnWindowCreated del)
    {
        lifecycle.AddEvent(nameof(WindowsLifecycle.OnWindowCreated), del);
        return lifecycle;
    }
}
