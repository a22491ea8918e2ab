// Part of the stand-in for the device's MAUI platform (see Program.cs): its UI thread.
using Microsoft.Maui.Dispatching;

namespace MauiHost;

/// <summary>
/// The UI thread: runs posted work in order, delayed work and timers when due, and, while the
/// frame clock runs, a tick every 16 ms.
/// </summary>
public sealed class UiThread : IDispatcher
{
    [ThreadStatic] private static UiThread? s_current;
    private readonly object _gate = new();
    private readonly List<(DateTime Due, Action Action)> _work = [];
    private readonly Thread _thread;
    private bool _clockRunning, _stopped;
    private DateTime _nextTick;

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "MAUI UI thread" };
        _thread.Start();
    }

    /// <summary>Called on each tick of the frame clock.</summary>
    public Action? Tick { get; set; }

    public bool ClockRunning { get { lock (_gate) return _clockRunning; } }

    /// <summary>No work due and the clock stopped; work delayed to later does not count.</summary>
    public bool Idle { get { lock (_gate) return !_clockRunning && !_work.Any(w => w.Due <= DateTime.UtcNow); } }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_gate)
        {
            _work.Add((DateTime.UtcNow + delay, action));
            Monitor.Pulse(_gate);
        }
        // Reports true even after Stop, when the work will never run; on Android, MAUI passes on
        // the Handler's answer, which is false once its looper is exiting.
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public void StartClock()
    {
        lock (_gate)
        {
            _clockRunning = true;
            _nextTick = DateTime.UtcNow;
            Monitor.Pulse(_gate);
        }
    }

    public void StopClock()
    {
        lock (_gate) _clockRunning = false;
    }

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (!IsDispatchRequired) return function();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { done.SetResult(function()); }
            catch (Exception error) { done.SetException(error); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return true; });

    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            Monitor.Pulse(_gate);
        }
    }

    private void Run()
    {
        s_current = this;
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        while (true)
        {
            Action? next;
            lock (_gate)
            {
                if (_stopped) return;
                var now = DateTime.UtcNow;
                var index = _work.FindIndex(w => w.Due <= now);
                if (index >= 0)
                {
                    next = _work[index].Action;
                    _work.RemoveAt(index);
                }
                else if (_clockRunning && now >= _nextTick)
                {
                    _nextTick = now.AddMilliseconds(16);
                    next = Tick;
                }
                else
                {
                    var wake = _work.Count == 0 ? DateTime.MaxValue : _work.Min(w => w.Due);
                    if (_clockRunning && _nextTick < wake) wake = _nextTick;
                    Monitor.Wait(_gate, wake == DateTime.MaxValue ? Timeout.InfiniteTimeSpan : wake - now);
                    continue;
                }
            }

            // An exception from posted work or a tick is printed and the loop goes on, where an
            // unhandled exception on MAUI's UI thread ends the app.
            try { next?.Invoke(); }
            catch (Exception error) { Console.Error.WriteLine($"UI thread: {error}"); }
        }
    }

    /// <summary>Hands MAUI the dispatcher of the UI thread it is called on.</summary>
    public sealed class Provider : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => s_current;
    }

    /// <summary>Lets an await on the UI thread continue there.</summary>
    private sealed class Context(UiThread thread) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => thread.Dispatch(() => callback(state));

        public override void Send(SendOrPostCallback callback, object? state) => thread.Invoke(() => callback(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class Timer(UiThread thread) : IDispatcherTimer
    {
        private int _generation;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning { get; private set; }

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            IsRunning = true;
            Schedule(_generation);
        }

        public void Stop()
        {
            IsRunning = false;
            _generation++;
        }

        private void Schedule(int generation) => thread.DispatchDelayed(Interval, () =>
        {
            if (generation != _generation) return;
            if (IsRepeating) Schedule(generation);
            else IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
        });
    }
}
