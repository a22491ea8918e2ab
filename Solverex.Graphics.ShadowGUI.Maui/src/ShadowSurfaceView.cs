using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
#if WINDOWS
using Microsoft.UI.Windowing;

using AppWindowClosingEventArgs = Microsoft.UI.Windowing.AppWindowClosingEventArgs;
#endif
namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// A MAUI view that draws a ShadowGUI application.
/// </summary>
public sealed partial class ShadowSurfaceView : View, IShadowHost
{
#if WINDOWS
    /// <summary>
    /// The AppWindow whose Closing is hooked, kept so the handler can be removed when the window
    /// changes.
    /// </summary>
    private AppWindow? _appWindow;
#endif
    /// <summary>
    /// Set once the view itself decides to close; from then on every Closing is let through, so the
    /// close it starts is not cancelled again.
    /// </summary>
    private bool _closeApproved;
#if WINDOWS
    /// <summary>
    /// Counts Closing events only to number them in the trace output.
    /// </summary>
    private int _closingEvents;

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        _closingEvents++;

        // Lets the close through when there is nothing to ask: approved already, detached, no
        // application, or one that has already exited and would never answer.
        if (_closeApproved || !_attached || _application is null || _application.ExitRequested)
        {
            System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: AppWindow.Closing #{_closingEvents} let through.");
            return;
        }

        // The application exits when the view asks it to: `InputEvent.CloseRequested` reaches the
        // application, and its exit comes straight back to `CloseWindow` below through
        // `OnApplicationExitRequested`. Cancelling here and closing on the application's say-so
        // is what keeps the window and the application from ever being out of step.
        args.Cancel = true;
        System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: AppWindow.Closing #{_closingEvents} cancelled; CloseRequested posted to the application.");
        // Post drops the event while detached, but the check above has already let the close
        // through in that case.
        Post(new InputEvent.CloseRequested());
    }
#endif

    /// <summary>Closes the MAUI window containing this view; the closing that follows is let through.</summary>
    private void CloseWindow()
    {
        // Set before the null checks so a later Closing is let through even when no window could
        // be closed here.
        _closeApproved = true;

        var window = Window;
        if (window is null || Microsoft.Maui.Controls.Application.Current is not { } app)
        {
            return;
        }

        System.Diagnostics.Trace.WriteLine("ShadowGUI.Maui: closing the window.");
        app.CloseWindow(window);
    }
}

public sealed partial class ShadowSurfaceView
{
    /// <summary>
    /// Null when the view was given a ready application; then nothing is ever built or rebuilt by
    /// the view.
    /// </summary>
    private readonly Func<Task<ShadowApplication>>? _factory;
    private readonly HostLoop _loop;
    private readonly ClockProxy _clock;
    private ShadowApplication? _application;
    private bool _attached;
    /// <summary>
    /// True while the factory is running, so that TryAttach does not start a second build.
    /// </summary>
    private bool _creating;
    private bool _replacing;
    private IPlatformSurface? _platform;
    private SurfaceGeometry _geometry;
    private int _viewPixelWidth;
    private int _viewPixelHeight;
    private double _safeLeft;
    private double _safeTop;
    private double _safeRight;
    private double _safeBottom;
    private Thickness _safeArea;
    private float _renderScale;
    private SurfaceFilter _filter;
    private Microsoft.Maui.Controls.Window? _window;
    /// <summary>
    /// Tracks Stopped/Resumed so each is acted on once, and so an application attached while
    /// stopped is still told it is suspended.
    /// </summary>
    private bool _suspendedByPlatform;

    /// <param name="application">
    /// The application to run. It must not have exited; one that has is refused.
    /// </param>
    /// <param name="options">How the view takes MAUI's metrics; defaults when null.</param>
    public ShadowSurfaceView(ShadowApplication application, MauiHostOptions? options = null)
        : this(options)
    {
        ArgumentNullException.ThrowIfNull(application);
        RefuseExited(application);
        _application = application;
    }

    /// <summary>
    /// A view that builds its own application through <paramref name="create"/>, on the UI thread,
    /// whenever it has none to attach.
    /// </summary>
    public ShadowSurfaceView(Func<Task<ShadowApplication>> create, MauiHostOptions? options = null)
        : this(options)
    {
        _factory = create ?? throw new ArgumentNullException(nameof(create));
    }

    /// <summary>
    /// Starts at 1 so geometry is never built with a zero density before the platform reports one.
    /// </summary>
    private float _density = 1f;

    private string _title = string.Empty;

    private ShadowSurfaceView(MauiHostOptions? options)
    {
        Options = options ?? new MauiHostOptions();
        // Clamped here as in the setter, so the stored scale is always one SurfaceGeometry
        // accepts.
        _renderScale = SurfaceGeometry.ClampRenderScale(Options.RenderScale);
        _filter = Options.Filter;

        // Must be the view's own dispatcher, not the handler's: the frame loop outlives handlers, and a timer on
        // a handler that has since been replaced would draw on surfaces that are gone.
        var dispatcher = Dispatcher
            ?? throw new InvalidOperationException("ShadowSurfaceView must be created on the UI thread, where MAUI has a dispatcher.");
        // The proxy reads the current platform surface on each call, so the clock follows handler
        // changes without being rebuilt.
        _clock = new ClockProxy(this);
        Scheduler = new FrameScheduler(_clock, new MauiDeadlineTimer(dispatcher, this), new MauiUiDispatcher(dispatcher));
        _loop = new HostLoop(Scheduler, ReportFrameFailure);
        _loop.ExitRequested += OnApplicationExitRequested;

        HandlerChanged += OnHandlerChanged;
        // Loaded can follow a handler change, so the window and availability are refreshed here as
        // well.
        Loaded += (_, _) =>
        {
            SubscribeWindow();
            UpdateAvailability();
            Scheduler.RequestFrame();
        };
        Unloaded += (_, _) =>
        {
            UnsubscribeWindow();
            UpdateAvailability();
        };
    }

    /// <summary>The application attached to this view, once it has one.</summary>
    public ShadowApplication? Application => _application;

    /// <summary>How this view takes MAUI's metrics.</summary>
    public MauiHostOptions Options { get; }

    /// <summary>Scales the backbuffer away from 1:1 with the view: 0.5 renders at quarter cost.</summary>
    public float RenderScale
    {
        get => _renderScale;
        set
        {
            var clamped = SurfaceGeometry.ClampRenderScale(value);
            // Compared after clamping: two out-of-range values that clamp alike cause no rebuild.
            if (clamped == _renderScale)
            {
                return;
            }

            _renderScale = clamped;
            UpdateGeometry();
        }
    }

    /// <summary>Upscale filter: smooth content wants <see cref="SurfaceFilter.Bilinear"/>.</summary>
    public SurfaceFilter Filter
    {
        get => _filter;
        set
        {
            if (value == _filter)
            {
                return;
            }

            _filter = value;
            _platform?.ApplyFilter(value);

            // A filter change alters every pixel shown, so the whole frame is uploaded again.
            Scheduler.FullUploadPending = true;
            Scheduler.RequestFrame();
        }
    }

    /// <summary>Frame and upload counts; start a stopwatch on the first frame to measure a run.</summary>
    public SurfaceFrameStatistics Statistics => _loop.Statistics;

    /// <summary>
    /// The application asked to stop. Unless a subscriber marks the request handled, the view closes
    /// its MAUI window; a handled request keeps the window and the last frame.
    /// </summary>
    public event Action<SurfaceExitRequest>? ExitRequested;

    /// <summary>A frame that could not be built or presented, with the count of consecutive failures.</summary>
    public event Action<Exception, int>? FrameFailed;

    internal FrameScheduler Scheduler { get; }

    internal SurfaceGeometry Geometry => _geometry;

    /// <summary>
    /// Disposes the current application, builds the new one by calling <paramref name="create"/>
    /// and attaches it.
    /// </summary>
    public async Task ReplaceApplicationAsync(Func<Task<ShadowApplication>> create)
    {
        ArgumentNullException.ThrowIfNull(create);

        // The old application is detached and disposed before the new one is built, so two are
        // never attached at once.
        var previous = _application;
        DetachApplication();
        // Cleared before the await so no code that runs meanwhile sees a disposed application.
        _application = null;
        previous?.Dispose();

        // `_replacing` keeps `TryAttach` from building another application from the factory meanwhile.
        _replacing = true;
        ShadowApplication built;
        try
        {
            built = await create();
            RefuseExited(built);
        }
        finally
        {
            // Cleared even when the factory throws, otherwise TryAttach would never build from the
            // factory again.
            _replacing = false;
        }

        // A build finished while this one awaited may have set an application; it gives way to the
        // one this call built.
        var current = _application;
        if (current is not null && !ReferenceEquals(current, built))
        {
            DetachApplication();
            _application = null;
            current.Dispose();
        }

        _application = built;
        TryAttach();
    }

    /// <summary>
    /// An application that has exited would attach and never draw again, and nothing would report it.
    /// </summary>
    private static void RefuseExited(ShadowApplication application)
    {
        if (!application.ExitRequested)
        {
            return;
        }

        throw new InvalidOperationException(
            "This ShadowApplication has already exited, so a view attached to it would never draw "
            + "again. Build a new application for the new view; on Android, App.CreateWindow runs "
            + "again when the app is relaunched after an exit and must not reuse the one from before.");
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        _platform = Handler as IPlatformSurface;
        if (_platform is not null)
        {
            _platform.ApplyFilter(_filter);
            SubscribeWindow();
        }

        UpdateAvailability();
        TryAttach();
    }

    /// <summary>Attaches the application if both exist and the view has a real geometry.</summary>
    private void TryAttach()
    {
        // Makes repeated calls harmless; every size, handler and build completion calls this.
        if (_attached)
        {
            return;
        }

        // No application yet: build it through the factory (called on the UI thread) and attach
        // when it is ready.
        if (_application is null)
        {
            if (_factory is not null && !_creating && !_replacing)
            {
                // Contains internal catch statement for exceptions.
                CreateFromFactoryAsync();
            }
            return;
        }

        // Without a surface or with a zero size the application would have nothing to draw into; a
        // later handler or size change retries.
        if (_platform is null || _geometry.IsEmpty)
        {
            return;
        }

        // Without a face the application would draw an empty frame everywhere, and nothing would report it.
        if (FontManager.Default.GetFamilyNames().Count == 0)
        {
            throw new InvalidOperationException(
                "ShadowGUI has no font face to draw with: on Android, iOS and Mac Catalyst no system font directory "
                + "is scanned. Ship the faces as MauiAsset items and call PackagedFonts.RegisterAsync before the "
                + "ShadowApplication is built.");
        }

        _application.AttachHost(this);
        _loop.Attach(_application);
        // Set only after both attach calls succeed, so a throw leaves the view detached and a
        // retry possible.
        _attached = true;

        System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: attached, {_geometry}, display scale {_geometry.DisplayScale}.");

        // A suspension before the attach found no application to suspend.
        if (_suspendedByPlatform)
        {
            _application.NotifySuspending();
        }

        UpdateAvailability();
    }

    /// <summary>
    /// Not awaited by its caller; every failure must be caught and reported here.
    /// </summary>
    private async Task CreateFromFactoryAsync()
    {
        _creating = true;
        try
        {
            var created = await _factory!();
            RefuseExited(created);
            // Something attached or a replacement started while the factory ran; the late build is
            // discarded.
            if (_application is not null || _attached || _replacing)
            {
                created.Dispose();
                return;
            }

            _application = created;
        }
        catch (Exception failure)
        {
            // The count 1 marks a single failure, not a run of failed frames.
            ReportFrameFailure(new InvalidOperationException("The factory that builds the ShadowApplication failed.", failure), 1);
            return;
        }
        finally
        {
            _creating = false;
        }

        // Outside the try so an attach failure is not reported as a factory failure.
        AttachReporting();
    }

    /// <summary>`TryAttach()` on a continuation, where an exception would die unowned.</summary>
    private void AttachReporting()
    {
        try
        {
            TryAttach();
        }
        catch (Exception failure)
        {
            ReportFrameFailure(failure, 1);
        }
    }

    private void DetachApplication()
    {
        if (!_attached)
        {
            return;
        }

        // Cleared before detaching the loop so UpdateAvailability below sees the view as
        // unavailable.
        _attached = false;
        _loop.Detach();
        UpdateAvailability();
    }

    /// <summary>
    /// The scheduler runs only with a surface, an attached application, a loaded view and an
    /// application that has not exited.
    /// </summary>
    private void UpdateAvailability() => Scheduler.SetAvailable(
        _platform is not null && _attached && IsLoaded && _application is { ExitRequested: false });

    /// <summary>A view pixel size from the platform, e.g. from a surface size-change callback.</summary>
    internal void OnPlatformSize(int pixelWidth, int pixelHeight, float density)
    {
        // Repeated size callbacks with the same values would otherwise rebuild geometry and force
        // full uploads.
        if (pixelWidth == _viewPixelWidth && pixelHeight == _viewPixelHeight && density == _density)
        {
            return;
        }

        _viewPixelWidth = pixelWidth;
        _viewPixelHeight = pixelHeight;
        _density = density;
        UpdateGeometry();
    }

    /// <summary>Safe-area insets from the platform.</summary>
    internal void OnPlatformSafeArea(double left, double top, double right, double bottom)
    {
        _safeLeft = left;
        _safeTop = top;
        _safeRight = right;
        _safeBottom = bottom;
        UpdateSafeArea();
    }

    private void UpdateGeometry()
    {
        var previous = _geometry;
        var current = new SurfaceGeometry(_viewPixelWidth, _viewPixelHeight, _density, _renderScale);
        if (current == previous)
        {
            return;
        }

        _geometry = current;

        // An empty geometry keeps the application as is; the last non-empty size stays its
        // surface.
        if (current.IsEmpty)
        {
            return;
        }

        // Called before events are posted so the platform surface matches the size the application
        // is told of.
        _platform?.GeometryChanged();

        if (!_attached)
        {
            TryAttach();
            return;
        }

        var application = _application!;
        // Scale is posted before size so the application sees the new scale when it handles the
        // resize.
        if (current.DisplayScale != previous.DisplayScale)
        {
            application.PostEvent(new InputEvent.ScaleChanged(current.DisplayScale));
        }

        if (current.FramebufferWidth != previous.FramebufferWidth
            || current.FramebufferHeight != previous.FramebufferHeight)
        {
            application.PostEvent(new InputEvent.SurfaceResized(current.FramebufferWidth, current.FramebufferHeight));
        }

        // Insets are held in framebuffer pixels, so a size or scale change can change them without
        // new platform insets.
        UpdateSafeArea();

        // A changed surface must be redrawn in full regardless of what the scene has dirty.
        Scheduler.FullUploadPending = true;
        Scheduler.RequestFrame();
    }

    private void UpdateSafeArea()
    {
        // With no geometry insets cannot be mapped, so they read as zero until a size arrives.
        var insets = _geometry.IsEmpty
            ? Thickness.Zero
            : _geometry.ToFramebuffer(_safeLeft, _safeTop, _safeRight, _safeBottom);

        if (insets == _safeArea)
        {
            return;
        }

        _safeArea = insets;
        // The insets are still stored while detached; the application reads them through
        // SafeAreaInsets once attached.
        if (!_attached)
        {
            return;
        }

        _application!.PostEvent(new InputEvent.SafeAreaChanged(insets));
        Scheduler.RequestFrame();
    }

    /// <summary>View pixels → framebuffer pixels, rounded to the grid.</summary>
    internal Vector2 ToFramebuffer(double viewPixelX, double viewPixelY)
        => _geometry.ToFramebuffer(viewPixelX, viewPixelY);

    /// <summary>Posts one input event; ignored while detached.</summary>
    internal void Post(InputEvent e)
    {
        if (!_attached)
        {
            return;
        }

        _application!.PostEvent(e);
        Scheduler.RequestFrame();
    }

    /// <summary>
    /// A presentation callback arrived: run the frame loop on the platform's presenter.
    /// </summary>
    internal void Tick()
    {
        if (_platform is null)
        {
            return;
        }

        // The presenter is read on every tick so a replaced handler's surface is used at once.
        _loop.Tick(this, _platform.Presenter);
    }

    /// <summary>Back button: a fresh press, then its release.</summary>
    internal void PostBackAsEscape()
    {
        // Escape is the host-neutral spelling of back (`ShadowKey.Escape`); a fresh press, then its release.
        Post(new InputEvent.KeyPressed(ShadowKey.Escape, KeyModifiers.None, IsRepeat: false));
        Post(new InputEvent.KeyReleased(ShadowKey.Escape, KeyModifiers.None));
    }


    /// <summary>
    /// A throwing subscriber must not break the frame loop or the factory continuation that reports
    /// through here.
    /// </summary>
    private void ReportFrameFailure(Exception failure, int consecutive)
    {
        System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: frame failed ({consecutive} in a row): {failure}");

        try
        {
            FrameFailed?.Invoke(failure, consecutive);
        }
        catch (Exception subscriberFailure)
        {
            System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: a FrameFailed subscriber threw: {subscriberFailure}");
        }
    }

    private void SubscribeWindow()
    {
        var window = Window;
        // Handler changes and Loaded both call this; the same window is not subscribed twice.
        if (ReferenceEquals(window, _window))
        {
            return;
        }

        UnsubscribeWindow();

        _window = window;
        if (window is null)
        {
            return;
        }

        window.Activated += OnWindowActivated;
        window.Deactivated += OnWindowDeactivated;
        window.Stopped += OnWindowStopped;
        window.Resumed += OnWindowResumed;
        PlatformSubscribeWindow(window);

        // The title may have been set before the window existed; apply it now.
        if (_title.Length > 0)
        {
            PlatformSetTitle(_title);
        }
    }

    /// <summary>Removes the window handlers so an unloaded view is not kept by its window; Loaded subscribes again.</summary>
    private void UnsubscribeWindow()
    {
        if (_window is null)
        {
            return;
        }

        _window.Activated -= OnWindowActivated;
        _window.Deactivated -= OnWindowDeactivated;
        _window.Stopped -= OnWindowStopped;
        _window.Resumed -= OnWindowResumed;
        PlatformUnsubscribeWindow(_window);
        _window = null;
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        Post(new InputEvent.WindowFocusChanged(true));
        PlatformActivated();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e) => Post(new InputEvent.WindowFocusChanged(false));

    private void OnWindowStopped(object? sender, EventArgs e)
    {
        try
        {
            // Stopped may arrive more than once before Resumed; only the first suspends.
            if (_suspendedByPlatform)
            {
                return;
            }

            _suspendedByPlatform = true;
            // The platform's background-execution grace, if it has one.
            var backgroundTask = PlatformBeginBackgroundTask();

            // Stop drawing first, then suspend the application.
            Scheduler.Suspend();
            // Detached, there is nothing to suspend; TryAttach suspends the application when it
            // attaches later.
            var suspended = _attached ? _application!.NotifySuspending() : Task.CompletedTask;

            if (Options.SuspendAudioInBackground)
            {
                AudioDevices.Default?.Suspend();
            }

            System.Diagnostics.Trace.WriteLine("ShadowGUI.Maui: stopped; suspended.");

            if (backgroundTask is not null)
            {
                // The grace ends on the main thread after the application's suspension task ends,
                // whether or not it failed.
                suspended.ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => PlatformEndBackgroundTask(backgroundTask)), TaskScheduler.Default);
            }
        }
        catch (Exception failure)
        {
            System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: suspending failed: {failure}");
        }
    }

    private void OnWindowResumed(object? sender, EventArgs e)
    {
        try
        {
            if (!_suspendedByPlatform)
            {
                return;
            }

            // Cleared first so a failure below cannot leave the view stuck as suspended.
            _suspendedByPlatform = false;

            if (Options.SuspendAudioInBackground)
            {
                AudioDevices.Default?.Resume();
            }

            if (_attached)
            {
                _application!.NotifyResumed();
            }

            System.Diagnostics.Trace.WriteLine("ShadowGUI.Maui: resumed.");

            // Only after the application has been told it resumed.
            Scheduler.Resume();
        }
        catch (Exception failure)
        {
            System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: resuming failed: {failure}");
        }
    }

    private void OnApplicationExitRequested(ShadowApplication application)
    {
        var argument = new SurfaceExitRequest(application);

        try
        {
            // Subscribers may set Handled to keep the window; one that throws cannot stop the
            // default close.
            ExitRequested?.Invoke(argument);
        }
        catch (Exception failure)
        {
            System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: an ExitRequested subscriber threw: {failure}");
        }

        if (argument.Handled)
        {
            return;
        }

        // Unhandled: close the window the view lives in; on platforms with nothing to close the
        // last frame stays.
        PlatformDefaultExit();
    }

    /// <summary>
    /// Builds the replacement from the factory on the UI thread and swaps it in; false when the view
    /// has no factory.
    /// </summary>
    internal bool RebuildFromFactory()
    {
        if (_factory is null)
        {
            return false;
        }

        // Contains internal catch statement for exceptions.
        ReplaceReportingAsync(_factory);
        return true;
    }

    private async Task ReplaceReportingAsync(Func<Task<ShadowApplication>> create)
    {
        try
        {
            await ReplaceApplicationAsync(create);
        }
        catch (Exception failure)
        {
            ReportFrameFailure(new InvalidOperationException("Rebuilding the ShadowApplication from the view's factory failed.", failure), 1);
        }
    }

    string IShadowHost.Name => "MAUI";

    HostCapabilities IShadowHost.Capabilities =>
        HostCapabilities.Clipboard
        | (OperatingSystem.IsWindows() ? HostCapabilities.Cursor : HostCapabilities.None);

    (int, int) IShadowHost.SurfaceSize => (_geometry.FramebufferWidth, _geometry.FramebufferHeight);

    float IShadowHost.DisplayScale => _geometry.DisplayScale;

    Thickness IShadowHost.SafeAreaInsets => _safeArea;

    string IShadowHost.Title
    {
        get => _title;
        set
        {
            _title = value ?? string.Empty;
            // Stored first so a window made later gets the latest title through SubscribeWindow.
            if (MainThread.IsMainThread)
            {
                PlatformSetTitle(_title);
                return;
            }

            // The lambda reads the field when it runs, so a later assignment wins if both are
            // queued.
            MainThread.BeginInvokeOnMainThread(() => PlatformSetTitle(_title));
        }
    }

    void IShadowHost.SetCursor(CursorSpec cursor) => _platform?.SetCursor(cursor);

    string? IShadowHost.GetClipboardText() => _platform?.GetClipboardText();

    void IShadowHost.SetClipboardText(string text) => _platform?.SetClipboardText(text);

    void IShadowHost.RequestClose()
    {
        if (MainThread.IsMainThread)
        {
            PlatformRequestCloseCore();
            return;
        }

        MainThread.BeginInvokeOnMainThread(PlatformRequestCloseCore);
    }

    void IShadowHost.RequestRedraw() => Scheduler.RequestFrame();

    bool IShadowHost.OpenExternal(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        // Returns true once the request is queued; a failed launch is only traced and never
        // reported to the caller.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Launcher.Default.OpenAsync(target);
            }
            catch (Exception failure)
            {
                System.Diagnostics.Trace.WriteLine($"ShadowGUI.Maui: opening '{target}' failed: {failure.Message}");
            }
        });
        return true;
    }

    /// <summary>Starts and stops the platform's presentation clock, whichever platform surface is current.</summary>
    private sealed class ClockProxy : IFrameClock
    {
        private readonly ShadowSurfaceView _owner;

        public ClockProxy(ShadowSurfaceView owner)
        {
            _owner = owner;
        }

        public void Start() => _owner._platform?.StartClock();

        public void Stop() => _owner._platform?.StopClock();
    }

    private sealed class MauiUiDispatcher : IUiDispatcher
    {
        private readonly IDispatcher _dispatcher;

        public MauiUiDispatcher(IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public bool IsOnUiThread => !_dispatcher.IsDispatchRequired;

        public void Post(Action action) => _dispatcher.Dispatch(action);
    }

    private sealed class MauiDeadlineTimer : IDeadlineTimer
    {
        private readonly IDispatcher _dispatcher;
        private readonly ShadowSurfaceView _owner;
        private IDispatcherTimer? _timer;

        public MauiDeadlineTimer(IDispatcher dispatcher, ShadowSurfaceView owner)
        {
            _dispatcher = dispatcher;
            _owner = owner;
        }

        public void Arm(double seconds)
        {
            if (_timer is null)
            {
                _timer = _dispatcher.CreateTimer();
                _timer.IsRepeating = false;
                // Created once and reused; each Arm restarts the single one-shot timer.
                _timer.Tick += (_, _) => _owner.Scheduler.OnDeadline();
            }

            _timer.Stop();
            // Intervals are at least 1 ms: zero or negative seconds fire as soon as possible, not
            // never.
            _timer.Interval = TimeSpan.FromSeconds(Math.Max(0.001, seconds));
            _timer.Start();
        }

        public void Cancel() => _timer?.Stop();
    }
}
