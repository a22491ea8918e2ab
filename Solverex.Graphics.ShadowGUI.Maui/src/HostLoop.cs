using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// What one frame trigger accomplished. A record rather than out parameters, so the rules the
/// scheduler takes from it — whether anything presented and so still owes the surface its pixels,
/// whether the present reported that it will be reattempted — read as the fields they are.
/// </summary>
internal readonly record struct PresentOutcome(bool Presented, bool Retry, double UploadMilliseconds, double PresentMilliseconds)
{
    /// <summary>
    /// Not presented, no retry, zero times.
    /// </summary>
    public static PresentOutcome None => default;
}

/// <summary>
/// The frame loop over an attached <see cref="ShadowApplication"/>: run input and animation, upload
/// the damage, present, and report where that frame's time went. It owns no threads: a clock tick
/// and a deadline both call <see cref="Tick"/>, each tick takes <see cref="FrameScheduler.BeginTick"/>
/// once and ends with one <see cref="FrameScheduler.EndTick"/>, so nothing here arms a timer or
/// requests a frame of its own.
/// </summary>
internal sealed class HostLoop
{
    private readonly FrameScheduler _scheduler;
    private readonly FrameGuard _guard;
    private long _lastTick;
    /// <summary>
    /// Makes ExitRequested fire at most once per attach.
    /// </summary>
    private bool _exitRaised;
    /// <summary>
    /// A present that reported a retry is tried again on the next tick even if nothing was painted.
    /// </summary>
    private bool _presentPending;

    public SurfaceFrameStatistics Statistics { get; } = new();

    public HostLoop(FrameScheduler scheduler, Action<Exception, int> reportFailure)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _guard = new FrameGuard(reportFailure);
    }

    public ShadowApplication? Application { get; private set; }

    /// <summary>
    /// Raised when a frame requests exit. The scheduler stops before this: an ExitRequested handler
    /// commonly closes the window and detaches.
    /// </summary>
    public event Action<ShadowApplication>? ExitRequested;

    /// <summary>Whole frames the guard has contained. Exposed for tests and diagnostics.</summary>
    public int FrameFailures => _guard.TotalFailures;

    /// <summary>
    /// Installs the tree to run. The first frame uploads the whole image.
    /// </summary>
    public void Attach(ShadowApplication application)
    {
        Application = application ?? throw new ArgumentNullException(nameof(application));
        _exitRaised = false;
        // The first frame's elapsed time counts from the attach, not from an earlier application's
        // last tick.
        _lastTick = System.Diagnostics.Stopwatch.GetTimestamp();
        _scheduler.FullUploadPending = true;
    }

    /// <summary>Stops running the tree.</summary>
    public void Detach()
    {
        Application = null;
        _exitRaised = false;
    }

    /// <summary>
    /// One frame, run from the host's clock tick or after a deadline. Does nothing when the
    /// scheduler has nothing to run.
    /// </summary>
    public void Tick(IShadowHost host, ISurfacePresenter presenter)
    {
        // When BeginTick refuses, no EndTick follows: BeginTick has already stopped the clock.
        if (!_scheduler.BeginTick()) return;

        bool wantsAnother = false;
        bool retry = false;
        double wait = 0;
        ShadowApplication? application = Application;
        if (application is null)
        {
            // Without an application the clock stops and no deadline is armed.
            _scheduler.EndTick(false, 0, false);
            return;
        }

        // A throwing frame is reported and the loop keeps running: one bad frame must not freeze the interface.
        if (!_guard.Run(() =>
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Elapsed time in seconds. A difference of 166,667 ticks at a frequency of 10,000,000
            // gives about 0.0167 s.
            float elapsed = (float)((now - _lastTick) / (double)System.Diagnostics.Stopwatch.Frequency);
            _lastTick = now;
            FrameResult result = application.RunFrame(elapsed);
            long afterFrame = System.Diagnostics.Stopwatch.GetTimestamp();

            host.SetCursor(result.Cursor);

            bool fullUpload = _scheduler.FullUploadPending;
            PresentOutcome outcome = PresentOutcome.None;
            if (result.Painted || fullUpload || _presentPending)
            {
                PixelImage framebuffer = application.Framebuffer;
                var surface = RectI.FromXYWH(0, 0, framebuffer.Columns, framebuffer.Rows);
                // A full upload overrides the painted damage. A tick that only repeats a pending
                // present passes empty damage.
                RectI damage = fullUpload ? surface
                    : result.Painted ? result.Damage.Intersect(surface)
                    : RectI.Empty;
                outcome = presenter.Present(framebuffer, damage, fullUpload);
                // A present that did not complete leaves the full upload pending for the next
                // attempt.
                if (outcome.Presented) _scheduler.FullUploadPending = false;
                _presentPending = outcome.Retry;
            }

            // Run time covers only RunFrame, not the cursor update or the present.
            Statistics.Record(Milliseconds(now, afterFrame), outcome, application.Width, application.Height);

            wantsAnother = result.WantsAnotherFrame;
            wait = result.SecondsUntilNextFrame;
            retry = outcome.Retry;
            if (result.ExitRequested && !_exitRaised)
            {
                _exitRaised = true;
                // Availability is dropped before the handlers run, which stops the clock and
                // cancels any deadline. The EndTick below then stops it again.
                _scheduler.SetAvailable(false);
                ExitRequested?.Invoke(application);
            }
        }))
        {
            // Try again quickly rather than stopping the loop.
            wantsAnother = true;
            // Wanting a frame with zero wait keeps the clock running after a contained failure.
            wait = 0;
        }

        // Exactly one EndTick for each BeginTick that returned true.
        _scheduler.EndTick(wantsAnother, wait, retry);
    }

    private static double Milliseconds(long from, long to) =>
        (to - from) * 1000d / System.Diagnostics.Stopwatch.Frequency;
}
