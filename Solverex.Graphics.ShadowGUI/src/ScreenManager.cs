/*
 * Keeps a stack of screens whose top is the current one, and animates the change between the old
 * top and the new one. Push, Pop, Replace and Reset edit the stack, raise exit on the screen that
 * leaves, and attach any incoming screen by setting its app, building its tree and announcing the
 * host. The old top then goes to BeginTransition, which either disposes it at once or keeps it as
 * the outgoing screen. Update advances the transition and runs the current screen's frame update,
 * while Draw paints the outgoing and current screens according to the transition kind. A screen is
 * disposed only once it is no longer on the stack.
 */
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using System.Numerics;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Owns the <see cref="Screen"/> stack and runs transitions between screens.
/// </summary>
public sealed class ScreenManager : IDisposable
{
	private readonly List<Screen> _stack = new();
	private readonly ShadowApplication _app;
	private Screen? _outgoing;
	private ScreenTransition _transition;
	private bool _transitionForward = true;
	/// <summary>
	/// Runs from 0 to 1 and only means something while _outgoing is set.
	/// </summary>
	private float _transitionProgress;

	internal ScreenManager(ShadowApplication app)
	{
		this._app = app;
	}

	public Screen? Current => this._stack.Count > 0 ? this._stack[^1] : null;

	public int Depth => this._stack.Count;

	/// <summary>Bottom-to-top view of the stack.</summary>
	public IReadOnlyList<Screen> Stack => this._stack;

	public bool IsTransitioning => this._outgoing != null;

	public bool WantsAnotherFrame
	{
		get;
		private set;
	}

	/// <summary>Seconds until the next frame is needed.</summary>
	public float NextFrameDelay
	{
		get;
		private set;
	}

	public event Action<Screen?>? CurrentChanged;

	/// <summary>Replace the entire stack with a single screen, disposing what was there.</summary>
	public void Reset(Screen screen, ScreenTransition transition = ScreenTransition.None)
	{
		ArgumentNullException.ThrowIfNull(screen);

		var previous = this.Current;

		foreach (var existing in this._stack)
		{
			existing.RaiseExit();

			// The previous top is skipped here because BeginTransition disposes it, at once or
			// when its animation ends. If the new screen was already on the stack, it is kept too.
			if (!ReferenceEquals(existing, screen) && !ReferenceEquals(existing, previous))
				existing.Dispose();
		}

		this._stack.Clear();
		this.Attach(screen);
		this._stack.Add(screen);
		// The old top screen is left to the transition, which disposes it when it ends or at once.
		this.BeginTransition(previous, transition, forward: true);
		this.CurrentChanged?.Invoke(screen);
	}

	/// <summary>Show a new screen above the current one. The old screen is kept.</summary>
	public void Push(Screen screen, ScreenTransition transition = ScreenTransition.SlideHorizontal)
	{
		ArgumentNullException.ThrowIfNull(screen);

		var previous = this.Current;
		previous?.ClearInteractionState();
		previous?.RaiseExit();
		this.Attach(screen);
		this._stack.Add(screen);
		this.BeginTransition(previous, transition, forward: true);
		this.CurrentChanged?.Invoke(screen);
	}

	/// <summary>Return to the screen below. Returns false if already at the root.</summary>
	public bool Pop(ScreenTransition transition = ScreenTransition.SlideHorizontal)
	{
		// At least one screen always stays on the stack.
		if (this._stack.Count <= 1)
			return false;

		var closing = this._stack[^1];
		// Removing the closing screen before BeginTransition lets the transition dispose it,
		// because it is no longer on the stack.
		this._stack.RemoveAt(this._stack.Count - 1);
		closing.ClearInteractionState();
		closing.RaiseExit();
		this.BeginTransition(closing, transition, forward: false);
		this.Current?.OnEnter();
		this.CurrentChanged?.Invoke(this.Current);
		return true;
	}

	/// <summary>Swap the current screen for a new one without growing the stack.</summary>
	public void Replace(Screen screen, ScreenTransition transition = ScreenTransition.Fade)
	{
		ArgumentNullException.ThrowIfNull(screen);

		var previous = this.Current;

		if (previous != null)
		{
			previous.ClearInteractionState();
			previous.RaiseExit();
			// Once removed, the old screen is disposed by the transition like a popped one.
			this._stack.RemoveAt(this._stack.Count - 1);
		}

		this.Attach(screen);
		this._stack.Add(screen);
		this.BeginTransition(previous, transition, forward: true);
		this.CurrentChanged?.Invoke(screen);
	}

	public void PopToRoot(ScreenTransition transition = ScreenTransition.SlideHorizontal)
	{
		// Each Pop starts its own transition, and each one disposes the outgoing screen of the one
		// before. So only the last screen removed is seen animating out.
		while (this._stack.Count > 1)
			this.Pop(transition);
	}

	private void Attach(Screen screen)
	{
		screen.App = this._app;
		// EnsureBuilt builds the tree only on first use, and it enters the screen the first time.
		screen.EnsureBuilt(this._app.Context);
		screen.Root?.InvalidateMeasure();
		screen.AnnounceHost(this._app.Host);
	}

	internal void AnnounceHost(IShadowHost host)
	{
		foreach (var screen in this._stack)
			screen.AnnounceHost(host);

		// The outgoing screen is still drawn during its animation, so it is told about the host as
		// well.
		this._outgoing?.AnnounceHost(host);
	}

	private void BeginTransition(Screen? outgoing, ScreenTransition transition, bool forward)
	{
		this._app.DamageAll();

		// There is nothing to animate when the transition is None, there is no old screen, or the
		// theme has motion turned off.
		if (transition == ScreenTransition.None || outgoing is null || !this._app.Theme.Motion.Enabled)
		{
			if (outgoing is not null && !this._stack.Contains(outgoing))
				outgoing.Dispose();

			this._outgoing = null;
			this.WantsAnotherFrame = false;
			return;
		}

		// A second transition starting mid-way abandons the first.
		if (this._outgoing is not null && !this._stack.Contains(this._outgoing))
			this._outgoing.Dispose();

		this._outgoing = outgoing;
		this._transition = transition;
		this._transitionForward = forward;
		this._transitionProgress = 0f;
		this.WantsAnotherFrame = true;
		this.NextFrameDelay = 0f;
	}

	#region Transitions

	internal void Update(float deltaSeconds)
	{
		this.WantsAnotherFrame = false;
		var nextFrame = float.PositiveInfinity;

		if (this._outgoing != null)
		{
			// The 0.01 s floor keeps the division finite. For example, with TransitionSeconds 0.25
			// and a 0.016 s frame, progress grows by 0.064 per frame, which takes about 16 frames.
			var duration = MathF.Max(0.01f, this._app.Theme.Motion.TransitionSeconds);
			this._transitionProgress += deltaSeconds / duration;

			if (this._transitionProgress >= 1f)
			{
				this._transitionProgress = 1f;
				var done = this._outgoing;
				this._outgoing = null;

				// Only a screen no longer on the stack is disposed.
				if (!this._stack.Contains(done))
					done.Dispose();
			}
			else
			{
				this.WantsAnotherFrame = true;
				nextFrame = 0f;
			}

			this._app.DamageAll();
		}

		var screen = this.Current;

		// The screen's own delay is used only when it asks for another frame. Otherwise nextFrame
		// stays infinite, or at 0 while a transition runs.
		if (screen != null && screen.UpdateAll(this._app.Context, deltaSeconds))
		{
			this.WantsAnotherFrame = true;
			nextFrame = MathF.Min(nextFrame, screen.NextFrameDelay);
		}

		// An infinite delay, meaning nothing was requested, is reported as 0.
		this.NextFrameDelay = float.IsFinite(nextFrame) ? MathF.Max(0f, nextFrame) : 0f;
	}

	internal void Draw(ShadowPainter painter, RectF area, ShadowContext context)
	{
		var current = this.Current;

		if (this._outgoing == null)
		{
			current?.Draw(painter, area, context);
			return;
		}

		// Progress is eased, so movement is fast at the start and slows towards the end.
		var t = Easing.CubicOut(Math.Clamp(this._transitionProgress, 0f, 1f));

		switch (this._transition)
		{
			case ScreenTransition.Fade:
				painter.PushOpacity(1f - t, area);
				this._outgoing.Draw(painter, area, context);
				painter.PopOpacity();
				painter.PushOpacity(t, area);
				current?.Draw(painter, area, context);
				painter.PopOpacity();
				break;

			case ScreenTransition.SlideLeft:
			case ScreenTransition.SlideRight:
			case ScreenTransition.SlideHorizontal:
			{
				// For a forward SlideHorizontal the direction is 1. The outgoing screen moves to
				// -Width·t, off to the left, while the current one starts at +Width and arrives at
				// 0. A backward transition or SlideRight flips the sign.
				var direction = this._transition == ScreenTransition.SlideRight ? -1f : 1f;
				direction *= this._transitionForward ? 1f : -1f;
				DrawSlid(painter, area, context, this._outgoing, -direction * area.Width * t, 0f);
				DrawSlid(painter, area, context, current, direction * area.Width * (1f - t), 0f);
				break;
			}

			case ScreenTransition.SlideUp:
			case ScreenTransition.SlideDown:
			case ScreenTransition.SlideVertical:
			{
				var direction = this._transition == ScreenTransition.SlideDown ? -1f : 1f;
				direction *= this._transitionForward ? 1f : -1f;
				DrawSlid(painter, area, context, this._outgoing, 0f, -direction * area.Height * t);
				DrawSlid(painter, area, context, current, 0f, direction * area.Height * (1f - t));
				break;
			}

			default:
				current?.Draw(painter, area, context);
				break;
		}
	}

	private static void DrawSlid(ShadowPainter painter, RectF area, ShadowContext context, Screen? screen, float dx, float dy)
	{
		if (screen == null)
			return;

		// Offsets are rounded to whole pixels.
		painter.PushTranslate(MathF.Round(dx), MathF.Round(dy));
		screen.Draw(painter, area, context);
		painter.Restore();
	}

	#endregion

	public void
		Dispose()
	{
		// Every screen still on the stack gets its exit callback before it is disposed.
		foreach (var screen in this._stack)
		{
			screen.RaiseExit();
			screen.Dispose();
		}

		this._stack.Clear();
		this._outgoing?.Dispose();
		this._outgoing = null;
	}
}
