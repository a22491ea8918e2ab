using System.Numerics;
using System.Runtime.ExceptionServices;
using Solverex.Multimedia.Image;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Owns the UI tree, input state, theme, damage, redraw, and the presentation engines.
/// One instance per logical application.
/// </summary>
public class ShadowApplication : IDisposable
{
	private PixelImage _framebuffer = null!;
	private PixelSurface _surface = null!;
	private ShadowPainter _painter = null!;
	private Theme _theme;
	private int _pendingWidth;
	private int _pendingHeight;
	private bool _resizePending;
	private bool _disposed;
	/// <summary>
	/// The application theme before the host-owned scale factor is applied. Language-specific
	/// typography and the display scale rebuild from this value.
	/// </summary>
	private Theme _baseTheme;
	private bool _displayScaleRequested;

	/// <summary>The live inset of content that avoids native safe-area obstructions.</summary>
	private Thickness _safeAreaInsets;

	/// <summary>
	/// Whether the application is suspended (backgrounded OS app, closed window awaiting
	/// recreation). A suspended application drops input events; a resume damages everything
	/// ready for the next frame.
	/// </summary>
	private volatile bool _suspended;

	/// <summary>The application keyboard accelerator table, created on first registration.</summary>
	private AcceleratorTable? _accelerators;

	private readonly DamageRegion _damage = new();
	private readonly List<Action> _deferred = new();
	/// <summary>
	/// A second deferred list that takes over the pending actions of <see cref="_deferred"/>
	/// while they run, so actions posted during the run land in the emptied list instead of
	/// extending the enumeration.
	/// </summary>
	private readonly List<Action> _deferredSwap = new();
	private readonly HashSet<Widget> _layoutRequests = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Guards the producer-owned state: pending events, deferred actions, and the suspended
	/// flag. Producer threads post events and enqueue actions; the consumer drains them
	/// at a frame boundary.
	/// </summary>
	private readonly object _postGate = new();
	private readonly List<InputEvent> _pendingEvents = new();
	private bool _firstFrame = true;

	/// <summary>The host display scale factor; the theme is built at this scale.</summary>
	private float _displayScale = 1;

	/// <summary>
	/// The frame delay a component has requested for the next frame, consumed and reset by
	/// <see cref="RunFrame"/>. Positive infinity while nothing asks for one.
	/// </summary>
	private float _requestedFrameDelay = float.PositiveInfinity;
	private readonly object _failureGate = new();

	public ShadowApplication(int width = 1180, int height = 760, Theme? theme = null)
	{
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		Localization = new Localization(this);
		Localization.Changed += _ => ApplyTheme();
		_baseTheme = theme ?? Theme.Skylight();
		_theme = ThemeForLanguage(_baseTheme);
		Fonts = new FontStack(_theme.Typography);
		_framebuffer = OpaqueImage(width, height, _theme.Colors.AppBackground);
		_surface = PixelSurface.ForImage(_framebuffer);
		_painter = new ShadowPainter(_surface.Canvas, _theme, Fonts);
		_damage.SetSurfaceSize(width, height);
		_damage.AddAll();
		Input = new InputState { SurfaceSize = new Vector2(width, height) };
		Context = new ShadowContext(this) { Input = Input };
		Screens = new ScreenManager(this);
		Toasts = new ToastHost(this);
		Cursors = new CursorLayer(this);
	}

	/// <summary>The authoritative full-frame pixel buffer.</summary>
	public PixelImage Framebuffer => _framebuffer;

	/// <summary>The software canvas that paints into the framebuffer.</summary>
	public DrawingCanvas Canvas => _surface.Canvas;

	public int Width => _framebuffer.Columns;
	public int Height => _framebuffer.Rows;

	public RectF SurfaceBounds => RectF.FromXYWH(0, 0, Width, Height);

	/// <summary>
	/// The live insets of the surface reserved by native chrome (a notch, home indicator,
	/// status bar; zero on desktop). A change re-measures the current screen's root.
	/// </summary>
	public Thickness SafeAreaInsets => _safeAreaInsets;

	/// <summary>The safe portion of <see cref="SurfaceBounds"/>: the area native chrome leaves usable.</summary>
	public RectF SafeBounds => SurfaceBounds.Deflate(_safeAreaInsets);

	/// <summary>Raised when the native insets change, in case listeners need them directly.</summary>
	public event Action<Thickness>? SafeAreaChanged;

	/// <summary>
	/// Equal insets return early, so a host that repeats the same insets triggers no relayout and
	/// no full repaint.
	/// </summary>
	private void ApplySafeArea(Thickness insets)
	{
		if (insets.Equals(_safeAreaInsets))
			return;

		_safeAreaInsets = insets;
		Screens.Current?.Root?.InvalidateMeasure();
		_damage.AddAll();
		SafeAreaChanged?.Invoke(insets);
	}

	/// <summary>The attached host; receives notifications of redraw requests, cursors, and the clipboard.</summary>
	public IShadowHost? Host { get; private set; }

	public FontStack Fonts { get; }

	/// <summary>Language catalogs, per-widget text ids, and right-to-left layout state.</summary>
	public Localization Localization { get; }

	public ShadowContext Context { get; }

	public InputState Input { get; }

	public ScreenManager Screens { get; }

	public ToastHost Toasts { get; }

	/// <summary>The application cursor layer, drawn above screens, overlays, and toasts.</summary>
	public CursorLayer Cursors { get; }

	public DamageRegion DamageRegion => _damage;

	/// <summary>Set when the application asks the host to close the native window at the end of the frame.</summary>
	public bool ExitRequested { get; private set; }

	/// <summary>Raised when a close is requested; a handler may cancel it.</summary>
	public event Action<ApplicationCloseRequest>? Closing;

	/// <summary>
	/// Notified after a resize has been applied, so a fixed application canvas can re-fit on its own.
	/// Components that hold their own canvas based on the surface (<see cref="Screen"/>) re-fit on
	/// their next layout without this.
	/// </summary>
	public event Action<int, int>? Resized;

	/// <summary>
	/// Replaces the theme. The new theme is built at the current display scale.
	/// </summary>
	public Theme Theme {
		get => _theme;
		set {
			if (ReferenceEquals(_theme, value))
				return;
			_baseTheme = value;
			ApplyTheme();
		}
	}

	/// <summary>
	/// The host's display scale factor (1 is the native pixel grid; 2, 3, and up are retina).
	/// Every pixel-valued metric and font size is multiplied by it, so the UI keeps its
	/// physical size as the framebuffer grows. Setting it rebuilds the theme and relays out.
	/// Hosts report their display's factor through <see cref="IShadowHost.DisplayScale"/>,
	/// which <see cref="AttachHost"/> applies unless the application set one explicitly.
	/// </summary>
	public float DisplayScale {
		get => _displayScale;
		set {
			_displayScaleRequested = true;
			SetDisplayScale(value);
		}
	}

	// Host notification: an explicit scale choice by the application wins and the host does
	// not override it.
	private void ApplyHostScale(float value)
	{
		if (_displayScaleRequested)
			return;
		SetDisplayScale(value);
	}

	private void SetDisplayScale(float value)
	{
		// Out-of-range host values are clamped to 0.5 through 4. A change below 0.001 is treated
		// as no change, which avoids theme rebuilds from float noise.
		float scale = Math.Clamp(value, 0.5f, 4f);
		if (MathF.Abs(_displayScale - scale) < 0.001f)
			return;
		_displayScale = scale;
		Input.LayoutScale = scale;
		ApplyTheme();
	}

	/// <summary>
	/// Places the selected language's preferred font families ahead of the theme's UI families.
	/// </summary>
	private Theme ThemeForLanguage(Theme theme)
	{
		var families = Localization.Current.PreferredFontFamilies;
		if (families.Count == 0)
			return theme;
		// The theme and its typography are copied with "with" before the families are replaced, so
		// the caller's base theme is never modified.
		var result = theme with { };
		var typography = theme.Typography with { };
		var combined = new string[families.Count + theme.Typography.UiFamilies.Length];
		int count = 0;
		foreach (var family in families)
			combined[count++] = family;
		ReadOnlySpan<string> themeFamilies = theme.Typography.UiFamilies;
		themeFamilies.CopyTo(combined.AsSpan()[count..]);
		count += themeFamilies.Length;
		typography = typography with { UiFamilies = combined };
		result = result with { Typography = typography };
		return result;
	}

	private void ApplyTheme()
	{
		var selected = ThemeForLanguage(_baseTheme);
		// At a scale of 1 the language theme is used unscaled, which skips the rebuild.
		_theme = MathF.Abs(_displayScale - 1f) < 0.001f ? selected : selected.Scaled(_displayScale);
		Fonts.Typography = _theme.Typography;
		_painter.Theme = _theme;
		Screens.Current?.Root?.InvalidateMeasure();
		_damage.AddAll();
	}

	/// <summary>Raised when a host is attached, so the owner can hand over a retained host object.</summary>
	public event Action<IShadowHost>? HostAttached;

	/// <summary>The focused text input method client, or <see langword="null"/> when none.</summary>
	public ITextInputMethodClient? InputMethodClient { get; private set; }

	/// <summary>Raised when the focused input method client changes (may be <see langword="null"/>).</summary>
	public event Action<ITextInputMethodClient?>? InputMethodClientChanged;

	private void RefreshInputMethodClient()
	{
		var client = Context.Focused?.InputMethodClient;
		if (ReferenceEquals(client, InputMethodClient))
			return;
		InputMethodClient = client;
		InputMethodClientChanged?.Invoke(client);
	}

	/// <summary>
	/// Attaches a native host. Subsequent redraw requests, cursor changes, and clipboard access
	/// go through it. The application resizes to the host's surface when it reports one.
	/// </summary>
	public void AttachHost(IShadowHost host)
	{
		ArgumentNullException.ThrowIfNull(host);
		Host = host;
		var (hostWidth, hostHeight) = host.SurfaceSize;
		// A host reporting a zero or negative size keeps the current framebuffer size.
		if (hostWidth > 0 && hostHeight > 0 && (hostWidth != Width || hostHeight != Height))
			Resize(hostWidth, hostHeight);
		ApplyHostScale(host.DisplayScale);
		ApplySafeArea(host.SafeAreaInsets);
		_damage.AddAll();
		Screens.AnnounceHost(host);
		HostAttached?.Invoke(host);
	}

	/// <summary>Asks the attached host to close the window at the end of the frame.</summary>
	public void Exit() => ExitRequested = true;

	/// <summary>Whether the application is suspended.</summary>
	public bool IsSuspended => _suspended;

	/// <summary>
	/// Raised on the owning thread when the application is suspended, for each backend that
	/// holds resources which do not survive suspension.
	/// </summary>
	public event Action<ApplicationSuspension>? Suspending;

	/// <summary>Raised on the owning thread when the application has resumed.</summary>
	public event Action? Resumed;

	/// <summary>
	/// Suspends the application. The owning thread raises <see cref="Suspending"/>, discards
	/// queued input, and cancels pointer gestures; the memory surface
	/// (<see cref="Framebuffer"/>) itself survives.
	/// </summary>
	/// <remarks>
	/// Returns a task that completes once the work the handlers deferred on the suspension
	/// has finished; failures of that work reach <see cref="FrameFailed"/>.
	/// </remarks>
	public Task NotifySuspending()
	{
		// Suspending twice is a no-op, so handlers run only once per suspension.
		if (_suspended)
			return Task.CompletedTask;

		// The flag is set and the queue is filtered under the same gate that PostEvent uses.
		// Because of this, no input event can slip in between the two steps.
		lock (_postGate) {
			_suspended = true;
			_pendingEvents.RemoveAll(IsDroppedWhileSuspended);
		}
		Input.CancelEverything();

		var suspension = new ApplicationSuspension();
		if (Suspending is { } handlers) {
			// Each handler is called on its own, so one that throws does not stop the handlers
			// after it.
			foreach (Action<ApplicationSuspension> handler in handlers.GetInvocationList()) {
				try {
					handler(suspension);
				}
				catch (Exception ex) {
					ReportLifecycleFailure(ex);
				}
			}
		}
		// Close returns the tasks the handlers deferred. When there are none, no async state
		// machine is created.
		var deferred = suspension.Close();
		return deferred.Count == 0 ? Task.CompletedTask : AwaitDeferred(deferred);
	}

	/// <summary>
	/// Resumes the application and damages everything so the next frame repaints the whole
	/// surface.
	/// </summary>
	public void NotifyResumed()
	{
		if (!_suspended)
			return;

		_suspended = false;
		DamageAll();
		if (Resumed is { } handlers) {
			foreach (Action handler in handlers.GetInvocationList()) {
				try {
					handler();
				}
				catch (Exception ex) {
					// The application owns the lifecycle event: one subscriber's failure
					// reaches the failure monitor and the remaining subscribers still run,
					// rather than unwinding through the host lifecycle hook.
					ReportLifecycleFailure(ex);
				}
			}
		}
	}

	/// <summary>
	/// Input events for a suspended application are meaningless (the user sees nothing to
	/// click, fields must not receive keys) and a queue that only a running frame drains
	/// must not grow without bound after the host stops running frames. Resize, scale, and
	/// safe-area events are kept.
	/// </summary>
	private static bool IsDroppedWhileSuspended(InputEvent e)
		=> e is InputEvent.PointerMoved or InputEvent.PointerPressed or InputEvent.PointerReleased
			or InputEvent.PointerCancelled or InputEvent.PointerExited or InputEvent.Scrolled
			or InputEvent.KeyPressed or InputEvent.KeyReleased or InputEvent.TextEntered
			or InputEvent.PreeditSet or InputEvent.CompositionCommitted or InputEvent.FilesDragOver
			or InputEvent.FilesDragLeave;

	/// <summary>
	/// Awaits the deferred suspension work as a task and routes a faulted awaitable into the
	/// ordinary failure monitor: async void would crash the process from a producer thread.
	/// </summary>
	private async Task AwaitDeferred(IReadOnlyList<Task> deferred)
	{
		foreach (Task task in deferred) {
			try {
				await task.ConfigureAwait(false);
			}
			catch (Exception ex) {
				ReportLifecycleFailure(ex);
			}
		}
	}

	private void ReportLifecycleFailure(Exception failure)
	{
		// The failure fields are updated under a lock because deferred suspension tasks can report
		// from a thread-pool thread.
		lock (_failureGate) {
			LastFailure = failure;
			FailureCount++;
		}
		try {
			FrameFailed?.Invoke(failure);
		}
		catch (Exception monitorException) {
			Console.Error.WriteLine($"A frame-failure subscriber threw: {monitorException}");
		}
	}

	// MARK: - Producer thread API

	/// <summary>
	/// Queues a raw native event for the next <see cref="RunFrame"/>. Any thread; the frame
	/// drains the queue at a safe boundary.
	/// </summary>
	public void PostEvent(InputEvent e)
	{
		lock (_postGate) {
			// Input arriving while suspended is discarded here, which matches the purge in
			// NotifySuspending.
			if (_suspended && IsDroppedWhileSuspended(e))
				return;
			_pendingEvents.Add(e);
		}
	}

	/// <summary>Queues an action to run on the UI thread before the next frame.</summary>
	public void Post(Action action)
	{
		if (action == null)
			return;
		lock (_postGate) {
			_deferred.Add(action);
		}
		Host?.RequestRedraw();
	}

	// MARK: - Damage and invalidation

	public void Damage(RectF rect)
	{
		_damage.Add(rect);
		Host?.RequestRedraw();
	}

	public void DamageAll()
	{
		_damage.AddAll();
		Host?.RequestRedraw();
	}

	/// <summary>
	/// Requests one future frame after a bounded delay. Shorter requests win; no repeating
	/// wake exists.
	/// </summary>
	public void RequestFrameIn(float seconds)
	{
		if (float.IsNaN(seconds))
			return;
		// Negative delays count as zero and NaN is ignored. Only the smallest request per frame is
		// kept: requests of 0.5 and then 0.2 give 0.2.
		_requestedFrameDelay = MathF.Min(_requestedFrameDelay, MathF.Max(0, seconds));
		Host?.RequestRedraw();
	}

	public void RequestLayout(Widget widget)
	{
		_layoutRequests.Add(widget);
		Host?.RequestRedraw();
	}

	/// <summary>
	/// Requests a resize, applied at the start of the next frame. The framebuffer is recreated
	/// at the new size and the active screen relayouts.
	/// A host calls this when its native surface changes size.
	/// </summary>
	public void Resize(int width, int height)
	{
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		// A pending resize always records the new size, even when it matches the current one. This
		// lets a later request cancel an earlier one.
		if (width == Width && height == Height && !_resizePending)
			return;
		_pendingWidth = width;
		_pendingHeight = height;
		_resizePending = true;
		Host?.RequestRedraw();
	}

	private void ApplyResize()
	{
		_resizePending = false;
		if (_pendingWidth == Width && _pendingHeight == Height)
			return;
		// The old surface is disposed before the framebuffer is replaced; the painter is then
		// repointed to the new canvas.
		_surface.Dispose();
		_framebuffer = OpaqueImage(_pendingWidth, _pendingHeight, _theme.Colors.AppBackground);
		_surface = PixelSurface.ForImage(_framebuffer);
		_painter.Canvas = _surface.Canvas;
		_damage.SetSurfaceSize(_pendingWidth, _pendingHeight);
		_damage.AddAll();
		Input.SurfaceSize = new Vector2(_pendingWidth, _pendingHeight);
		Screens.Current?.Root?.InvalidateMeasure();
		Resized?.Invoke(_pendingWidth, _pendingHeight);
	}

	// MARK: - Frame

	/// <summary>
	/// Processes one frame: drains posted events, routes input, lays out and paints only what is
	/// damaged, and reports what the host should present. A host calls this once per display
	/// frame and uploads the reported region.
	/// </summary>
	/// <param name="deltaSeconds">Seconds since the previous frame, for animations.</param>
	public FrameResult RunFrame(float deltaSeconds)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		try {
			// Any exception escaping the frame goes to OnUnhandledException, which rethrows unless
			// ContinueOnFailure is set. When it is absorbed, the frame still ends input and asks
			// for another frame without presenting anything.
			return RunFrameCore(deltaSeconds);
		}
		catch (Exception ex) {
			OnUnhandledException(ex);
			Input.EndFrame();
			return new FrameResult(
				false,
				default,
				true,
				Cursors.HostCursor,
				ExitRequested,
				0f);
		}
	}

	private FrameResult RunFrameCore(float deltaSeconds)
	{
		// NaN and negative deltas count as zero. Animations step by at most 0.1 s, but Time
		// advances by the full delta, so after a 2 s stall it moves 2 s while dt is 0.1.
		float clampedDelta = float.IsNaN(deltaSeconds) ? 0f : MathF.Max(0f, deltaSeconds);
		float dt = MathF.Min(clampedDelta, 0.1f);
		Input.Time += float.IsFinite(clampedDelta) ? clampedDelta : dt;
		// The delay is reset at the start of the frame so that only requests made during this
		// frame decide the next wake.
		_requestedFrameDelay = float.PositiveInfinity;

		DrainPostedEvents();
		// A Resize call from outside the drain, such as from AttachHost, is applied here, before
		// layout reads SurfaceBounds.
		if (_resizePending)
			ApplyResize();
		// Deferred actions run before BeginFrame, so their effects are visible to this frame's
		// input routing and layout.
		RunDeferred();

		Input.BeginFrame(dt);
		Context.Input = Input;
		Context.DeltaTime = dt;
		if (Input.ConfirmationDeadline is { } confirmationDeadline)
			RequestFrameIn((float)Math.Max(0, confirmationDeadline - Input.Time));
		if (Input.HandBackDeadline is { } handBackDeadline)
			RequestFrameIn((float)Math.Max(0, handBackDeadline - Input.Time));

		if (Input.CloseRequested) {
			Input.CloseRequested = false;
			var request = new ApplicationCloseRequest();
			Closing?.Invoke(request);
			if (!request.Cancel)
				ExitRequested = true;
		}

		var screen = Screens.Current;
		if (screen != null) {
			screen.PrepareLayout(SurfaceBounds, Context);
			if (_layoutRequests.Count > 0)
				RunLayout(screen);

			screen.RouteInput(Context);
			Screens.Update(dt);
			Toasts.Update(dt);
			// Routing or a transition may change the current screen. Layout then runs for the new
			// screen, and falls back to the old one when none is current.
			screen = Screens.Current ?? screen;
			if (_layoutRequests.Count > 0)
				RunLayout(screen);
		}
		RefreshInputMethodClient();
		Cursors.RunFrame(Input.DesiredCursor, Input, dt);

		bool wantsFrame = float.IsFinite(_requestedFrameDelay);
		bool hasPendingWork;
		lock (_postGate) {
			hasPendingWork = _deferred.Count > 0 || _pendingEvents.Count > 0;
		}
		hasPendingWork |= Input.HasPendingWork;
		bool wants = Screens.WantsAnotherFrame || Toasts.WantsAnotherFrame
			|| Cursors.WantsAnotherFrame || wantsFrame || hasPendingWork;
		float frameDelay = float.PositiveInfinity;
		if (hasPendingWork)
			frameDelay = 0f;
		if (Screens.WantsAnotherFrame)
			frameDelay = MathF.Min(frameDelay, Screens.NextFrameDelay);
		if (Toasts.WantsAnotherFrame)
			frameDelay = MathF.Min(frameDelay, Toasts.NextFrameDelay);
		if (Cursors.WantsAnotherFrame)
			frameDelay = MathF.Min(frameDelay, Cursors.NextFrameDelay);
		if (wantsFrame)
			frameDelay = MathF.Min(frameDelay, _requestedFrameDelay);
		// The delay is zero when no frame is wanted or no finite delay was requested.
		float nextFrameDelay = wants && float.IsFinite(frameDelay) ? MathF.Max(0, frameDelay) : 0;

		bool presented = false;
		RectI uploadRegion = default;
		if (!_damage.IsEmpty) {
			// The upload bounds are taken before Paint and before Clear, since Clear discards the
			// damaged rectangles.
			uploadRegion = _damage.BoundsForUpload();
			Paint(screen);
			presented = true;
			_damage.Clear();
		}

		// The cursor is re-described every frame, the same as the toast layer, so the host
		// always receives the cursor resolved for the current frame.
		var hostCursor = Cursors.HostCursor;

		Input.EndFrame();
		_firstFrame = false;

		return new FrameResult(presented, uploadRegion, wants, hostCursor,
			ExitRequested, nextFrameDelay);
	}

	/// <summary>
	/// Swaps the producer-owned pending events out and applies them at the frame boundary.
	/// A queued resize or scale change applies here, on the consumer thread.
	/// </summary>
	private void DrainPostedEvents()
	{
		InputEvent[] events;
		lock (_postGate) {
			if (_pendingEvents.Count == 0)
				return;

			// Events are copied out and the gate is released before they are applied, so handlers
			// may post again without deadlocking.
			events = _pendingEvents.ToArray();
			_pendingEvents.Clear();
		}

		foreach (InputEvent e in events) {
			if (e is InputEvent.SurfaceResized resize) {
				Resize(resize.Width, resize.Height);
				continue;
			}
			if (e is InputEvent.ScaleChanged scaleChanged) {
				ApplyHostScale(scaleChanged.Scale);
				continue;
			}
			if (e is InputEvent.SafeAreaChanged safeAreaChanged) {
				ApplySafeArea(safeAreaChanged.Insets);
				continue;
			}
			Input.Apply(e);
		}
		// Resize events only record a pending size, so a burst of them produces a single
		// framebuffer rebuild at the last size.
		if (_resizePending)
			ApplyResize();
	}

	/// <summary>
	/// Runs actions producer threads deferred, outside the post gate so a callback may
	/// re-enter <see cref="Post"/> or <see cref="PostEvent"/> without deadlocking. The
	/// actions are moved to a second list before they run, so that re-entrant posts land in
	/// the emptied list instead of extending the enumeration being run.
	/// </summary>
	private void RunDeferred()
	{
		lock (_postGate) {
			if (_deferred.Count == 0)
				return;
			_deferredSwap.AddRange(_deferred);
			_deferred.Clear();
		}
		foreach (var action in _deferredSwap) {
			try {
				action();
			}
			catch (Exception ex) {
				OnUnhandledException(ex);
			}
		}
		_deferredSwap.Clear();
	}

	private void RunLayout(Screen screen)
	{
		// The requests are cleared before Layout runs, so requests raised during layout are kept
		// for the next pass.
		_layoutRequests.Clear();
		screen.Layout(SurfaceBounds, Context);
	}

	private void Paint(Screen? screen)
	{
		var canvas = _surface.Canvas;
		_painter.Canvas = canvas;
		_painter.Theme = _theme;

		var background = screen?.Background ?? _theme.Colors.AppBackground;
		// The first frame always repaints the whole surface, whatever the damage set holds.
		if (_damage.IsFull || _firstFrame) {
			// Paint from an identity matrix regardless of saved state: a leftover transform or
			// clip from the host or a drawing helper must not shift the whole UI.
			canvas.ResetMatrix();
			int saved = canvas.Save();
			canvas.Clear(background);
			PaintContent();
			canvas.RestoreToCount(saved);
		}
		else {
			// Each damaged rectangle is cleared and repainted under its own clip. Overlapping
			// rectangles are painted more than once.
			foreach (var rect in _damage.Rectangles) {
				canvas.ResetMatrix();
				int saved = canvas.Save();
				canvas.ClipRect(rect, ClipOperation.Intersect, false);
				canvas.Clear(background);
				PaintContent();
				canvas.RestoreToCount(saved);
			}
		}
		_surface.Flush();
	}

	private void PaintContent()
	{
		try {
			Screens.Draw(_painter, SurfaceBounds, Context);
			Toasts.Draw(_painter, SurfaceBounds, Context);
			DrawOverlayLayer(_painter);
			Cursors.Draw(_painter);
		}
		catch (Exception ex) {
			OnUnhandledException(ex);
		}
	}

	/// <summary>
	/// A layer drawn above the screens and toasts and beneath the cursor. Empty by default.
	/// </summary>
	protected virtual void DrawOverlayLayer(ShadowPainter painter)
	{
	}

	/// <summary>
	/// When an exception escapes <see cref="RunFrame"/>, whether to continue into the next
	/// frame instead of unwinding out of the frame loop. A native desktop loop would lose
	/// its call stack at the native boundary, so it continues and reports; a managed test or
	/// a self-hosted loop prefers the throw. Default: throw.
	/// </summary>
	public bool ContinueOnFailure { get; set; }

	/// <summary>
	/// Raised with every exception that escapes <see cref="RunFrame"/>, whether it unwinds
	/// or is absorbed per <see cref="ContinueOnFailure"/>. A native desktop loop should
	/// subscribe to it and log the exception: otherwise the absorbing decision discards the
	/// only record of what failed.
	/// </summary>
	public event Action<Exception>? FrameFailed;

	/// <summary>The exception that most recently escaped a frame, or <see langword="null"/>.</summary>
	public Exception? LastFailure { get; private set; }

	/// <summary>How many failures have been reported since the application was created.</summary>
	public int FailureCount { get; private set; }

	protected virtual void OnUnhandledException(Exception exception)
	{
		LastFailure = exception;
		FailureCount++;
		try {
			FrameFailed?.Invoke(exception);
		}
		catch (Exception monitorException) {
			// A failing subscriber must not mask the original exception or make both unwind.
			Console.Error.WriteLine($"A frame-failure subscriber threw: {monitorException}");
		}
		if (!ContinueOnFailure)
			ExceptionDispatchInfo.Capture(exception).Throw();
	}

	/// <summary>
	/// The application's keyboard accelerator table: application-scope shortcuts, matched
	/// after the focused widget's own scopes. Empty until something registers.
	/// </summary>
	public AcceleratorTable Accelerators => _accelerators ??= new AcceleratorTable("application");

	/// <summary>Whether the application-level accelerator table has been created.</summary>
	public bool HasAccelerators => _accelerators != null;

	/// <summary>The accessibility tree of the current surface, for platform adapters and diagnostics.</summary>
	public IReadOnlyList<AccessibleNode> AccessibleTree(bool includePresentational = false)
		=> Accessibility.Describe(this, includePresentational);

	/// <summary>
	/// The tree of the current surface rendered as indented text: the language-neutral
	/// dump of what an adapter would announce.
	/// </summary>
	public string DescribeAccessibleTree(bool includePresentational = false)
		=> Accessibility.Dump(this, includePresentational);

	/// <summary>Replaces the current screen with no animation.</summary>
	public void Show(Screen screen)
		=> Screens.Reset(screen, ScreenTransition.None);

	/// <summary>Pushes a screen onto the stack with an optional transition.</summary>
	public void Push(Screen screen, ScreenTransition transition = ScreenTransition.SlideHorizontal)
		=> Screens.Push(screen, transition);

	/// <summary>Pops the current screen, restoring the previous one with an optional transition.</summary>
	public void Pop(ScreenTransition transition = ScreenTransition.SlideHorizontal)
		=> Screens.Pop(transition);

	/// <summary>Replaces the current screen with animation.</summary>
	public void Replace(Screen screen, ScreenTransition transition = ScreenTransition.Fade)
		=> Screens.Replace(screen, transition);

	private static PixelImage OpaqueImage(int width, int height, ColorElement background)
	{
		// Alpha is forced to 255 so the framebuffer stays opaque even when the theme background is
		// translucent.
		var opaque = new ColorElement(background.Red, background.Green, background.Blue, 255);
		var image = new PixelImage(width, height);
		for (int y = 0; y < height; y++)
			image.GetRowSpan(y).Fill(opaque);
		return image;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (_disposed)
			return;
		_disposed = true;
		if (disposing) {
			Screens.Dispose();
			_surface.Dispose();
		}
	}
}

public sealed class ApplicationCloseRequest
{
	public bool Cancel { get; set; }
}
