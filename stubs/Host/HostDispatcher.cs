// Stand-in for the WinUI UI thread (its DispatcherQueue, DispatcherQueueTimer and the
// SynchronizationContext WinUI installs on it): work posted from any thread runs in order on the
// one thread that created the dispatcher, whenever that thread pumps.
using Microsoft.Maui.Dispatching;

namespace Elbelio.Host;

/// <summary>The main thread's queue of posted work and timer ticks, in the order they fall due.</summary>
sealed class HostDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly Thread thread = Thread.CurrentThread;
    readonly List<(DateTime Due, Action Work)> queue = [];
    readonly AutoResetEvent posted = new(false);

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        DateTime due = DateTime.UtcNow + delay;
        lock (queue)
        {
            // Work due at the same time keeps the order it was posted in.
            int i = queue.FindIndex(w => w.Due > due);
            queue.Insert(i < 0 ? queue.Count : i, (due, action));
        }
        posted.Set();
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Only the main thread has a dispatcher, as on Windows.</summary>
    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Dispatch(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the first piece of work that is due; false when none is.</summary>
    public bool RunNext()
    {
        Action work;
        lock (queue)
        {
            if (queue.Count == 0 || queue[0].Due > DateTime.UtcNow) return false;
            work = queue[0].Work;
            queue.RemoveAt(0);
        }
        work();
        return true;
    }

    /// <summary>Waits until work is posted or falls due, at most <paramref name="max"/>.</summary>
    public void Wait(TimeSpan max)
    {
        lock (queue)
        {
            if (queue.Count > 0 && queue[0].Due - DateTime.UtcNow < max) max = queue[0].Due - DateTime.UtcNow;
        }
        if (max > TimeSpan.Zero) posted.WaitOne(max);
    }

    sealed class Timer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        // Each Start counts up, so a tick scheduled before a Stop never fires.
        int run;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning { get; private set; }

        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Schedule(++run);
        }

        public void Stop()
        {
            IsRunning = false;
            run++;
        }

        void Schedule(int current) => dispatcher.DispatchDelayed(Interval, () =>
        {
            if (current != run) return;
            if (IsRepeating) Schedule(current);
            else IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
        });
    }
}
