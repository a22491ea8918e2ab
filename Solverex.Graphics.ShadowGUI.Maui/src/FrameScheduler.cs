namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// The frame-on-demand state machine. It owns no timer classes: the platform supplies the clock and
/// the deadline timer through interfaces. Mechanical rules: a clock tick and a deadline are both just
/// a wake-up that calls <see cref="RequestFrame"/>; being asked to run cancels any deadline; and the
/// clock never runs while nothing is wanted.
/// </summary>
internal sealed class FrameScheduler
{
    private readonly IFrameClock _clock;
    private readonly IDeadlineTimer _timer;
    private readonly IUiDispatcher _dispatcher;
    private volatile bool _suspended;
    private volatile bool _available;
    private volatile bool _wanted;
    /// <summary>
    /// 0 or 1, swapped with Interlocked, so any number of off-thread requests collapse into one
    /// post until it runs.
    /// </summary>
    private int _dispatchPending;
    private bool _clockRunning;
    private bool _inTick;
    private long _dispatches;

    /// <summary>
    /// The surface no longer holds the framebuffer's pixels, so the next present must redraw the
    /// whole surface rather than the damage rectangle.
    /// </summary>
    public bool FullUploadPending { get; set; } = true;

    public FrameScheduler(IFrameClock clock, IDeadlineTimer timer, IUiDispatcher dispatcher)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _timer = timer ?? throw new ArgumentNullException(nameof(timer));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>True while the view is off screen, so the clock and the surface are left alone.</summary>
    public bool IsSuspended => _suspended;

    /// <summary>False until the native view and its size exist.</summary>
    public bool IsAvailable => _available;

    /// <summary>Whether the platform frame clock is running.</summary>
    public bool IsClockRunning => _clockRunning;

    /// <summary>Whether a frame has been requested and not yet run.</summary>
    public bool IsFrameWanted => _wanted;

    /// <summary>Dispatches posted to the UI thread. Exposed for tests.</summary>
    public long Dispatches => Interlocked.Read(ref _dispatches);

    /// <summary>
    /// Asks for a frame. The clock, a deadline wake-up, the view becoming visible and an input event
    /// all land here. Safe from any thread.
    /// </summary>
    public void RequestFrame()
    {
        bool onUiThread = _dispatcher.IsOnUiThread;
        // A UI-thread request during a tick leaves _wanted unset, so it does not by itself keep
        // the clock running. A request from another thread sets _wanted, and EndTick then restarts
        // the clock.
        if (onUiThread && _inTick) return;   // EndTick resumes when the frame asks for another
        // Set even while suspended or unavailable, so OnDispatched, Resume or SetAvailable can
        // still act on it.
        _wanted = true;
        if (_suspended || !_available) return;
        if (onUiThread) StartClock();
        else if (Interlocked.Exchange(ref _dispatchPending, 1) == 0)
        {
            Interlocked.Increment(ref _dispatches);
            _dispatcher.Post(OnDispatched);
        }
    }

    private void OnDispatched()
    {
        // Cleared before the checks, so a request made while this runs posts again instead of
        // being lost.
        Volatile.Write(ref _dispatchPending, 0);
        // Suspension, availability or the request may have changed between the post and this call.
        if (_suspended || !_available || !_wanted) return;
        StartClock();
    }

    /// <summary>The deadline came due.</summary>
    public void OnDeadline() => RequestFrame();

    /// <summary>
    /// Starts a frame trigger. Returns false, with the clock left stopped, while the view is
    /// suspended or not yet available.
    /// </summary>
    public bool BeginTick()
    {
        if (_suspended || !_available)
        {
            StopClock();
            return false;
        }

        // Cleared at the start, so only requests made during the frame are seen by EndTick.
        _wanted = false;
        _inTick = true;
        return true;
    }

    /// <summary>
    /// Completes a frame trigger. A retry, a request that arrived during the frame, or a wanted frame
    /// with a non-positive <paramref name="secondsUntilNextFrame"/> keeps the clock running. Otherwise
    /// the clock stops, behind a deadline when another frame is wanted later.
    /// </summary>
    public void EndTick(bool wantsAnotherFrame, double secondsUntilNextFrame, bool retry)
    {
        _inTick = false;
        if (_suspended || !_available)
        {
            StopClock();
            return;
        }

        // A non-positive wait means "now". A wait of 0.5 instead stops the clock and arms a
        // 0.5-second deadline.
        if (retry || _wanted || (wantsAnotherFrame && secondsUntilNextFrame <= 0))
        {
            StartClock();
            return;
        }

        StopClock();
        // Armed only after the clock stops, because StartClock cancels the deadline.
        if (wantsAnotherFrame) _timer.Arm(secondsUntilNextFrame);
    }

    /// <summary>The view left the screen: the clock and the deadline are both released and nothing runs.</summary>
    public void Suspend()
    {
        _suspended = true;
        _timer.Cancel();
        StopClock();
    }

    /// <summary>
    /// The view came back. The surface may have been recycled while off screen, so the next present
    /// must redraw everything, and a frame is requested.
    /// </summary>
    public void Resume()
    {
        // Resuming a view that was not suspended changes nothing and does not force a full upload.
        if (!_suspended) return;
        _suspended = false;
        FullUploadPending = true;
        _wanted = true;
        if (_available) StartClock();
    }

    /// <summary>
    /// The native view and its size exist. Until then the clock waits rather than guessing a size.
    /// </summary>
    public void SetAvailable(bool available)
    {
        // Repeating the current value neither requests a frame nor forces a full upload.
        if (_available == available) return;
        _available = available;
        if (!available)
        {
            _timer.Cancel();
            StopClock();
            return;
        }

        FullUploadPending = true;
        _wanted = true;
        if (!_suspended) StartClock();
    }

    private void StartClock()
    {
        // Starting twice is harmless: the platform clock is started once and the deadline
        // cancelled once.
        if (_clockRunning) return;
        _clockRunning = true;
        _timer.Cancel();                // a deadline that would have come due is covered by the frame
        _clock.Start();
    }

    private void StopClock()
    {
        if (!_clockRunning) return;
        _clockRunning = false;
        _clock.Stop();
    }
}
