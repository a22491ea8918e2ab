using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;
using System.Numerics;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A full-window drawing surface.
///
/// A screen owns a widget tree, builds it lazily on first layout, and owns its
/// overlays (modal dialogs, tooltips, drop-downs).  The application keeps a stack of
/// screens; pushing a screen hands the user a new surface while the one underneath
/// keeps its state.
/// </summary>
public abstract class Screen : IDisposable
{
	private readonly List<Overlay> _overlays = new();
	private readonly WidgetInputRouter _router = new();

	private RectF _lastArea;
	private Widget? _root;
	private bool _entered;
	private AcceleratorTable? _accelerators;

	internal IShadowHost?
		AnnouncedHost;

	public string Title
	{
		get;
		protected set;
	} = string.Empty;

	protected Screen()
	{
		this._router.HoverChanged += this.OnHoverChanged;
	}

	public ShadowApplication? App
	{
		get;
		internal set;
	}

	/// <summary>The content tree.  Null until the screen has been laid out.</summary>
	public Widget? Root => this._root;

	/// <summary>
	/// Convenience accessor for the application's <see cref="Localization"/>
	/// bundle, useful when building the widget tree.  Requires the screen to be
	/// attached to an application.
	/// </summary>
	protected Localization?
		Strings => this.App!.Localization;

	public IReadOnlyList<Overlay> Overlays => this._overlays;

	/// <summary>The widget holding keyboard focus.</summary>
	public Widget? Focused => this._router.Focused;

	public Widget? Hovered => this._router.Hovered;

	/// <summary>
	/// The colour the window is cleared to behind this screen, or null to use the
	/// theme colour.
	/// </summary>
	public virtual ColorElement? Background => null;

	/// <summary>Builds the screen's widget tree.</summary>
	protected abstract Widget Build(ShadowContext context);

	/// <summary>Called once the screen becomes the active one.</summary>
	public virtual void OnEnter()
	{
	}

	/// <summary>
	/// Called once a host has adopted the screen, whether attaching directly or
	/// inside a <see cref="ScreenManager"/>.  Natively hosted screens override this
	/// to capture the concrete host they were given.
	/// </summary>
	public virtual void OnHostAttached(IShadowHost host)
	{
	}

	/// <summary>Tell the screen which host it is attached to; repeats for the same host are ignored.</summary>
	internal void AnnounceHost(IShadowHost host)
	{
		// A null host is ignored, and announcing the same host again does not call OnHostAttached
		// a second time; only a different host replaces the announced one.
		if (host == null || ReferenceEquals(this.AnnouncedHost, host))
			return;

		this.AnnouncedHost = host;
		this.OnHostAttached(host);
	}

	/// <summary>Called when the screen is no longer the active one.</summary>
	public virtual void OnExit()
	{
	}

	/// <summary>
	/// Per-frame callback for screen-level animation and polling.  Return true to
	/// request another frame.
	/// </summary>
	public virtual bool Update(float deltaSeconds)
	{
		return false;
	}

	/// <summary>Hook for drawing outside the widget tree, such as a background.</summary>
	public virtual void DrawBackground(ShadowPainter painter, RectF area, ShadowContext context)
	{
	}

	public virtual void DrawForeground(ShadowPainter painter, RectF area, ShadowContext context)
	{
	}

	/// <summary>
	/// Called for keyboard keys that nothing handled, so a screen can offer its own
	/// shortcuts (Escape, function keys, and so on).  Return true to consume.
	///
	/// Chords that should work on any screen belong in the application's
	/// <see cref="ShadowApplication.Accelerators">global table</see>; reserve this
	/// hook for behaviour that needs the screen's own state.
	/// </summary>
	public virtual bool OnShortcut(KeyStroke key, ShadowContext context)
	{
		return false;
	}

	/// <summary>
	/// The per-screen accelerator table, created on first use and named after the
	/// screen's type.  While it has no parent, the application's
	/// <see cref="ShadowApplication.Accelerators">global table</see> is linked in as
	/// its parent on access.
	/// </summary>
	public AcceleratorTable Accelerators
	{
		get
		{
			// The table is named after the runtime type, so each subclass gets its own name; it
			// starts without a parent.
			this._accelerators ??= new AcceleratorTable(this.GetType().Name, null);

			// The parent is linked lazily because App may still be null when the table is first
			// created; later accesses fill it in once the screen is attached.
			if (this._accelerators.Parent == null)
				this._accelerators.Parent = this.App?.Accelerators;

			return this._accelerators;
		}
	}

	/// <summary>
	/// Whether this screen has created a table of its own.
	/// </summary>
	public bool HasAccelerators => this._accelerators is not null;

	/// <summary>
	/// Goes through Accelerators, not the field, so the parent link is refreshed; with no table of
	/// its own the screen falls back to the application's table, but only if that has one.
	/// </summary>
	private AcceleratorTable? ActiveAccelerators =>
		this._accelerators is { } table
			? this.Accelerators
			: this.App is { HasAccelerators: true } app ? app.Accelerators : null;

	/// <summary>
	/// Called with files dropped on the window that no widget took.  Return true
	/// to consume them.
	/// </summary>
	public virtual bool OnFilesDropped(string[] paths, Vector2 position, ShadowContext context)
	{
		return false;
	}

	/* ------------------------------------------------------------------ */
	/* Drag and drop                                                      */
	/*                                                                    */
	/* One session per screen, hit-tested at the pointer rather than the  */
	/* press origin.  The target is refreshed every frame.                */
	/* ------------------------------------------------------------------ */

	private DragSession? _drag;
	private RectF _ghost;
	/// <summary>
	/// Set when a drag ends by cancellation while the button is still down:
	/// no new drag starts until that button has been released.
	/// </summary>
	private bool _dragSuppressed;

	/// <summary>
	/// The drag in flight, or null.
	/// </summary>
	public DragSession? Drag => this._drag;

	/// <summary>
	/// Raised after a drag has ended, with the session in its final state.
	/// </summary>
	public event Action<DragSession>? DragEnded;

	/// <summary>Raised when a new drag session has started.</summary>
	public event Action<DragSession>? DragStarted;

	/// <summary>
	/// Start a drag from <paramref name="source"/>, at the application's current
	/// pointer position.  Returns the session, or null if one was already in
	/// flight or a cancelled drag still holds the button.
	/// </summary>
	/// <param name="image">
	/// What is drawn under the cursor while dragging, or null for nothing.
	/// </param>
	public DragSession? BeginDrag(Widget source, DragData data,
		DragEffects allowed = DragEffects.All,
		DragImage? image = null)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(data);

		var existing = this._drag;

		// A finished session left in the field does not block a new drag; only an unfinished one
		// or a suppressed button does.
		if ((existing != null && !existing.IsFinished) || this._dragSuppressed)
			return null;

		// With no application the drag starts at the origin.
		this._drag = new DragSession(source, data, allowed, image, this.App?.Input.PointerPosition ?? default);
		this._ghost = RectF.Empty;
		this.DragStarted?.Invoke(this._drag);
		return this._drag;
	}

	/// <summary>
	/// Advance, cancel or deliver the active drag.  A modal that opens mid-flight
	/// cancels it.
	/// </summary>
	private void RouteDrag(ShadowContext context, bool blocked)
	{
		var input = context.Input;
		var drag = this._drag;

		// Suppression is cleared here, once no drag is live and the left button is up, so a cancel
		// that left the button held cannot immediately start another drag.
		if (drag is null || drag.IsFinished)
		{
			// A cancelled drag keeps suppressing until the button comes up.
			if (this._dragSuppressed && !input.PointerDownRaw(PointerButton.Left))
				this._dragSuppressed = false;

			return;
		}

		// A modal overlay routed this frame cancels the drag without delivering a drop.
		if (blocked)
		{
			drag.Cancel();
			this.EndDrag(drag, deliverDrop: false, input);
			return;
		}

		// Escape cancels, and is consumed.
		if (input.KeyPressed(ShadowKey.Escape))
		{
			input.Consume(ShadowKey.Escape);
			drag.Cancel();
		}

		if (input.PointerWasCancelled)
			drag.Cancel();

		drag.Position = input.PointerPosition;
		// Position and requested effect are refreshed every frame, so hit-testing follows the
		// pointer, not the press origin.
		drag.Requested = DragSession.RequestedBy(input);

		// Nearest accepting target outward from the widget under the pointer.
		Widget? target = null;
		var effect = DragEffects.None;

		if (!drag.IsCancelled && this._root is { } tree)
		{
			// Falls back to the root when nothing is picked; the walk stops at the root even if
			// the root has a parent.
			for (var w = tree.PickForDrop(drag.Position) ?? tree; w is not null; w = w.Parent)
			{
				if (w.IsEffectivelyEnabled && w.AcceptsDrag)
				{
					var r = w.OnDragOver(drag);

					// A widget that answers but resolves to no effect is remembered only until a
					// later ancestor resolves to one; when the loop ends without a resolved
					// effect, the target is dropped below.
					if (r != DragEffects.None)
					{
						target = w;
						effect = DragSession.Resolve(drag.Allowed, r, drag.Requested);

						if (effect != DragEffects.None)
							break;
					}
				}

				if (ReferenceEquals(w, tree))
					break;
			}
		}

		// The target is only kept while the resolved effect is not None, so a highlight never
		// shows on a widget that would refuse the drop.
		this.SetDragTarget(drag, effect == DragEffects.None ? null : target);
		drag.Effect = effect;
		input.RequestCursor(drag.Cursor);

		var ghost = drag.GhostBounds(context);

		// Repaint only when the ghost moved; inflating by 24 pads each rectangle, for example a
		// 100x40 ghost damages 148x88.
		if (ghost != this._ghost)
		{
			// Damage both the old and the new ghost area, with a margin.
			if (this._ghost.IsRenderable())
				this.App?.Damage(this._ghost.Inflate(24f));

			if (ghost.IsRenderable())
				this.App?.Damage(ghost.Inflate(24f));

			this._ghost = ghost;
		}

		// Still dragging (pointer not lifted this frame).
		if (!drag.IsCancelled && input.PointerDownRaw(PointerButton.Left))
			return;

		// Reached once the button is released or the drag was cancelled; a cancelled drag ends
		// without a drop.
		this.EndDrag(drag, !drag.IsCancelled, input);
	}

	private void EndDrag(DragSession drag, bool deliverDrop, InputState input)
	{
		if (deliverDrop)
		{
			// The target delivers first.  Walk up only while a widget declines,
			// and stop at the root.
			if (drag.Target is { } dest && drag.Effect != DragEffects.None)
			{
				for (var w = dest; w is not null; w = w.Parent)
				{
					// Walks up while widgets decline or are disabled; the root ends the walk even
					// if it declines.
					if ((w.IsEffectivelyEnabled && w.OnDrop(drag)) ||
						ReferenceEquals(w, this._root))
					{
						break;
					}
				}
			}
		}

		// Clear the target highlight and give the old target its leave callback.  This
		// is the only clearing path, so cancellation must come through here too: the
		// highlight and the target held a stale reference otherwise.
		ClearDragHighlight(drag);

		drag.IsFinished = true;

		// Suppression is only set when a cancel happens with the left button still down.
		this._dragSuppressed = drag.IsCancelled && input.PointerDownRaw(PointerButton.Left);

		if (this._ghost.IsRenderable())
			this.App?.Damage(this._ghost.Inflate(24f));

		this._ghost = RectF.Empty;
		this._drag = null;
		// The field is cleared before DragEnded fires, so a handler may start a new drag.
		this.DragEnded?.Invoke(drag);
	}

	private void SetDragTarget(DragSession drag, Widget? target)
	{
		if (ReferenceEquals(drag.Target, target))
			return;

		if (drag.Target is { } previous)
		{
			previous.IsDragTarget = false;
			previous.InvalidateVisual();
			previous.OnDragLeave(drag);
		}

		drag.Target = target;

		if (target is not null)
		{
			target.IsDragTarget = true;
			target.InvalidateVisual();
		}
	}

	/// <summary>
	/// Clear the target highlight and give the old target its leave callback.  The one
	/// path that clears a drag target, so cancellation must come through here too - the
	/// highlight and target otherwise kept a stale reference.
	/// </summary>
	private static void ClearDragHighlight(DragSession drag)
	{
		if (drag.Target is not { } target)
			return;

		target.IsDragTarget = false;
		target.InvalidateVisual();
		target.OnDragLeave(drag);
	}

	/// <summary>
	/// Route this frame's input: overlays first (topmost backwards), then the widget
	/// tree, then keyboard shortcuts.  Modal overlays swallow input even when nothing
	/// inside them wants it.
	/// </summary>
	internal void RouteInput(ShadowContext context)
	{
		var input = context.Input;

		// Any press dismisses the tooltip.
		if (input.PointerPressed(PointerButton.Left) || input.PointerPressed(PointerButton.Right))
			this.DismissTooltip();

		var modal = false;
		Widget? overlayHover = null;

		if (this._overlays.Count > 0)
		{
			// Iterate a copy, since an overlay can open or close overlays while routing.
			var snapshot = this._overlays.ToArray();

			for (var i = snapshot.Length - 1; i >= 0; i--)
			{
				var overlay = snapshot[i];

				// A modal overlay blocks input even when it handles nothing, but only if it is
				// still open after its own routing.
				if (overlay.RouteInput(context) || (overlay.IsModal && this._overlays.Contains(overlay)))
				{
					modal = true;
					overlayHover = overlay.Router?.Hovered;
					break;
				}
			}
		}

		context.ModalActive = modal;

		if (this._root is null)
			return;

		if (!modal)
		{
			// Dispatch along the chain: the focused widget and its ancestors,
			// the screen's per-screen table, then the application's global one.
			//
			// While a widget that consumes the keyboard holds focus, the chain is
			// told so, and the screen's own shortcuts are withheld.
			var textHolds = this._router.Focused?.ConsumesKeyboard ?? false;
			var accelerators = this.ActiveAccelerators;

			foreach (var stroke in input.KeyStrokes)
			{
				// Keys consumed by overlays or by earlier strokes in this frame are skipped.
				if (input.IsConsumed(stroke.Key))
					continue;

				if (AcceleratorTable.DispatchChain(
					this._router.Focused, accelerators, stroke, context,
					textHolds))
				{
					input.Consume(stroke.Key);
				}
			}

			if (!textHolds)
			{
				foreach (var stroke in input.KeyStrokes)
				{
					if (input.IsConsumed(stroke.Key))
						continue;

					if (this.OnShortcut(stroke, context))
						input.Consume(stroke.Key);
				}
			}
		}

		// Pointer first, then keyboard.
		this._router.RoutePointer(context, !modal);
		if (!modal)
			this._router.RouteKeyboard(context);

		// File drops: widgets first, then the screen.  A modal overlay blocks both.
		var fileWanted = this._router.RouteFileDrop(context, !modal);

		if (!modal && !fileWanted && !input.DroppedFilesHandled && input.DroppedFiles.Count > 0
			&& this.OnFilesDropped((input.DroppedFiles).ToArray(), input.DropPosition, context))
		{
			input.ConsumeDroppedFiles();
		}

		// Runs after widget routing so that Escape consumed by a widget is not also taken by the
		// drag.
		this.RouteDrag(context, modal);

		context.Hovered = this._router.Hovered;
		context.Pressed = this._router.Pressed;

		// Focus is surfaced to the app only while no modal holds input.
		if (!modal)
			context.Focused = this._router.Focused;

		if (modal)
		{
			// While a modal holds input, the tooltip follows the widget hovered in
			// the overlay.
			var under = FindTooltipOwner(overlayHover);

			// The tree router does not report hover while a modal holds input, so the tooltip is
			// re-targeted here by hand; a text change on the same widget also re-arms it.
			if (!ReferenceEquals(under, this._tooltipCandidate) || under?.Tooltip != this._tooltipText)
				this.OnHoverChanged(under);
		}
	}

	private void OnHoverChanged(Widget? hovered)
	{
		// The pointer has moved: the old tooltip goes.
		this.DismissTooltip();

		// Tooltips bubble: walk up to the nearest ancestor with text.
		this._tooltipCandidate = FindTooltipOwner(hovered);
		this._tooltipText = this._tooltipCandidate?.Tooltip;
		// With no application the hover time is 0, so the delay counts from the start of input
		// time.
		this._hoverSince = this.App?.Input.Time ?? 0;
	}

	private static Widget? FindTooltipOwner(Widget? from)
	{
		for (var w = from; w is not null; w = w.Parent)
		{
			if (!string.IsNullOrEmpty(w.Tooltip))
				return w;
		}

		return null;
	}

	private bool UpdateTooltip(ShadowContext context)
	{
		// Nothing to do without a candidate, or when a tooltip is already open.
		if (this._tooltipCandidate is null || this._tooltip is not null)
			return false;

		var input = context.Input;

		if (!input.PointerInside || input.AnyPointerDown())
			return false;

		// Example: a 0.5 s delay after 0.2 s of hovering leaves 0.3 s, which becomes the next
		// frame delay instead of asking for a frame at once.
		var wait = context.Theme.Motion.TooltipDelaySeconds - (context.Time - this._hoverSince);

		if (wait > 0)
		{
			this._nextFrameDelay = MathF.Min(this._nextFrameDelay, (float) wait);
			return true;
		}

		// Anchored to the owner's bounds on the surface, not to the pointer.
		this._tooltip = new TooltipOverlay(this._tooltipCandidate.Tooltip!, this._tooltipCandidate.SurfaceBounds, false);
		this.OpenOverlay(this._tooltip);
		return false;
	}

	private void DismissTooltip()
	{
		if (this._tooltip is not null)
			this.CloseOverlay(this._tooltip);

		this._tooltip = null;
		this._tooltipCandidate = null;
		this._tooltipText = null;
	}

	private Widget?
		_tooltipCandidate;

	private string?
		_tooltipText;

	/// <summary>The open tooltip, or null.</summary>
	private TooltipOverlay?
		_tooltip;

	/// <summary>
	/// Starts at negative infinity so a tooltip candidate set before any hover time is recorded is
	/// already past its delay.
	/// </summary>
	private double _hoverSince = double.NegativeInfinity;

	/// <summary>Move keyboard focus to the widget, in this screen or an overlay.</summary>
	public void Focus(Widget widget, ShadowContext context)
	{
		this.RouterFor(widget).Focus(widget, context);
	}

	private WidgetInputRouter RouterFor(Widget widget)
	{
		// The null check only matters for callers that ignore nullability; those get the tree's
		// router.
		if (widget is null)
			return this._router;

		// Topmost overlay first, so a widget in the most recently opened overlay wins.
		for (var i = this._overlays.Count - 1; i >= 0; i--)
		{
			var router = this._overlays[i].Router;

			if (router?.Root is { } root && Contains(root, widget))
				return router;
		}

		return this._router;
	}

	private static bool Contains(Widget root, Widget widget)
	{
		for (var w = widget; w is not null; w = w.Parent)
		{
			if (ReferenceEquals(w, root))
				return true;
		}

		return false;
	}

	/// <summary>Move keyboard focus to the next or previous focusable widget.</summary>
	public void FocusNext(bool backwards, ShadowContext context)
	{
		this._router.FocusNext(backwards, context);
	}

	/// <summary>Scroll every scroll view along this widget's ancestor chain so it is in view.</summary>
	public static void BringIntoView(Widget widget)
	{
		for (var parent = widget.Parent; parent is not null; parent = parent.Parent)
		{
			if (parent is ScrollView scroll)
				scroll.ScrollIntoView(widget, 8f);
		}
	}

	internal void ClearInteractionState()
	{
		this._router.ClearInteraction();
		this.DismissTooltip();
	}

	internal void RaiseExit()
	{
		// Guards against calling OnExit twice, or before the screen was ever entered.
		if (!this._entered)
			return;

		this._entered = false;
		this.OnExit();
	}

	public virtual void Dispose()
	{
		this.CloseAllOverlays();
		GC.SuppressFinalize(this);
	}

	internal void
		PrepareLayout(RectF area, ShadowContext context)
	{
		this._lastArea = area;
		this.EnsureBuilt(context);
	}

	internal void
		Layout(RectF area, ShadowContext context)
	{
		this._lastArea = area;
		this.EnsureBuilt(context);

		if (this._root == null)
			return;

		// Measure before Arrange: arrange relies on the size measured against the full area.
		this._root.Measure(new SizeF(area.Width, area.Height));
		this._root.Arrange(area);

		for (var i = 0; i < this._overlays.Count; i++)
			this._overlays[i].Layout(area, context);
	}

	internal float
		NextFrameDelay => this._nextFrameDelay;

	/// <summary>Advance animations by one frame. Returns true if another frame is wanted.</summary>
	internal bool
		UpdateAll(ShadowContext context, float deltaSeconds)
	{
		// Starts at infinity so the waits below can only lower it; if nothing lowers it, it falls
		// back to 0.
		this._nextFrameDelay = float.PositiveInfinity;

		var more = this._router.Update(deltaSeconds);

		for (var i = this._overlays.Count - 1; i >= 0; i--)
			more |= this._overlays[i].Update(deltaSeconds, context);

		// Router or overlay animation wants the very next frame.
		if (more)
			this._nextFrameDelay = 0;

		more |= this.UpdateTooltip(context);

		if (this.Update(deltaSeconds))
		{
			more = true;
			this._nextFrameDelay = 0;
		}

		// An infinite delay means no scheduled wait; 0 is reported, and the return value decides
		// whether a frame is wanted.
		if (!float.IsFinite(this._nextFrameDelay))
			this._nextFrameDelay = 0;

		return more;
	}

	internal void
		Draw(ShadowPainter painter, RectF area, ShadowContext context)
	{
		this.DrawBackground(painter, area, context);
		this._root?.Draw(painter);
		this.DrawForeground(painter, area, context);

		for (var i = 0; i < this._overlays.Count; i++)
			this._overlays[i].Draw(painter, context);

		// The drag ghost last, above every overlay.
		if (this._drag is { IsFinished: false, Image: { } image } drag)
		{
			var ghost = drag.GhostBounds(context);

			if (ghost.IsRenderable())
				image.Draw(painter, ghost);
		}
	}

	private float _nextFrameDelay;

	#region Lifecycle

	/// <summary>
	/// Build the widget tree on first use, and enter the screen once.
	/// </summary>
	internal void EnsureBuilt(ShadowContext context)
	{
		if (this._root != null)
			return;

		this._root = this.Build(context);
		this._root.App = this.App;
		this._router.Root = this._root;
		this.EnterOnce();
	}

	/// <summary>
	/// Enter the screen unless it was entered already. _entered survives a rebuild, so OnEnter runs
	/// only once per entry.
	/// </summary>
	private void EnterOnce()
	{
		if (!this._entered)
		{
			this._entered = true;
			this.OnEnter();
		}
	}

	/// <summary>
	/// Rebuild the tree from <see cref="Build"/>, reconciling it with the old one
	/// so input state carries across.
	/// </summary>
	public void Rebuild()
	{
		var context = this.App!.Context;
		var old = this._root;
		// Needs App to be set; the new tree is built while the old one is still live.
		var next = this.Build(context);
		next.App = this.App;

		if (old is null)
		{
			this._root = next;
			this._router.Root = next;
			this.EnterOnce();
			this.App!.DamageAll();
			return;
		}

		// Correspondences form before the old tree is detached.
		var reconciler = new WidgetReconciler();
		reconciler.Reconcile(old, next);
		old.App = null;

		this._root = next;
		this._router.Root = next;

		// Moves focus and hover onto the matching widgets of the new tree.
		this._router.Retarget(reconciler, context);

		this._root.InvalidateMeasure();
		this.App!.DamageAll();
	}

	/// <summary>
	/// Install <paramref name="root"/> as this screen's widget tree, replacing any
	/// previous one.
	/// </summary>
	protected void
		SetRoot(Widget root)
	{
		ArgumentNullException.ThrowIfNull(root);

		if (this._root != null)
			this._root.App = null;

		// Input state held across an identity change would write into a
		// tree that is about to be thrown away; Rebuild goes through
		// Retarget instead, keeping what is kept.
		this._router.ClearInteraction();

		this._root = root;
		this._router.Root = root;
		this._root.App = this.App;
		this._root.InvalidateMeasure();
		this.App?.DamageAll();
	}

	#endregion

	#region Overlays

	public void OpenOverlay(Overlay overlay)
	{
		ArgumentNullException.ThrowIfNull(overlay);

		// Any overlay other than a tooltip dismisses the tooltip.
		if (overlay is not TooltipOverlay)
			this.DismissTooltip();

		overlay.Screen = this;
		overlay.App = this.App;
		this._overlays.Add(overlay);
		// Attaching needs App; overlays opened before attachment throw here.
		overlay.OnOpen(this.App!.Context);

		// Before the first layout there is no area yet, and the overlay is laid out with the
		// screen later.
		if (this._lastArea.IsRenderable())
			overlay.Layout(this._lastArea, this.App.Context);

		this.App!.Damage(overlay.DamageBounds);
	}

	public void CloseOverlay(Overlay overlay)
	{
		if (overlay is not TooltipOverlay)
			this.DismissTooltip();

		// Closing an overlay that is not open still dismisses the tooltip but does nothing else.
		if (!this._overlays.Remove(overlay))
			return;

		this.App!.Damage(overlay.DamageBounds);
		overlay.OnClose(this.App.Context);
		overlay.Detach();
	}

	public void CloseAllOverlays()
	{
		// Backwards, because CloseOverlay removes from the list.
		for (var i = this._overlays.Count - 1; i >= 0; i--)
			this.CloseOverlay(this._overlays[i]);
	}

	public bool
		HasModal
	{
		get
		{
			for (var i = 0; i < this._overlays.Count; i++)
			{
				if (this._overlays[i].IsModal)
					return true;
			}

			return false;
		}
	}

	#endregion
}
