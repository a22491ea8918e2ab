using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;
using Solverex.Graphics.Canvas;

namespace Solverex.Graphics.ShadowGUI;
/// <summary>
/// Horizontal command strip. Cheap to append at runtime.
///
/// The optional overflow is what a toolbar needs when its items are an extension point — a
/// dynamically-loaded automation brings buttons nobody measured in advance, and the <e>Word</e> rule is that
/// a narrow document <e>folds them away</e>, reachable again as a chevron (<c>»</c>) at the end — never
/// clipped.
/// </summary>
/// <remarks>
/// While overflow is allowed the strip is measured no wider than the width the host offers. Overflow stays
/// off until <see cref="AllowOverflow"/> is set; until then this widget behaves as a plain horizontal stack.
///
/// Widgets are kept from the left; the rest fold away, and trailing separators and spacers fold with them so
/// the strip never ends in an orphaned rule. The chevron is a real child of the panel once overflow is
/// allowed, so paint order, hit testing and every other user of <see cref="Widget.Children"/> see the same
/// widget the panel is arranging. Folded widgets remain children too, marked folded away and arranged to
/// zero size.
/// </remarks>
public class ToolBar : StackPanel
{
	protected override AccessibleRole DefaultRole => AccessibleRole.ToolBar;

	/// <summary>Paints the strip's own surface. On by default for standalone tool bars;
	/// turn off when the toolbar sits inside an existing Panel/Window surface.</summary>
	public bool ShowBackground { get; set; } = true;

	private bool _allowOverflow;
	private IconButton _chevron;
	private Widget[]? _withChevron = Array.Empty<Widget>();
	private readonly List<Widget> _overflowed = new();

	public ToolBar() : base(Orientation.Horizontal, 2f)
	{
		VerticalAlignment = VerticalAlignment.Top;
	}

	protected override void OnThemeChanged(Theme theme)
	{
		base.OnThemeChanged(theme);
		var m = theme.Metrics;
		Padding = new Thickness(m.PaddingX * 0.5f, m.GapSmall);
		Spacing = MathF.Max(1f, MathF.Round(2f * m.Scale));
	}

	/// <summary>Convenience: append a flat icon button and return it for configuration.</summary>
	public IconButton AddButton(Icon icon, string tooltip, Action onClick)
	{
		var button = new IconButton(icon, onClick, tooltip);
		Items.Add(button);
		return button;
	}

	public void AddSeparator() => Items.Add(new Separator(Orientation.Vertical) { Inset = 6f, Margin = new Thickness(4f, 0f) });
	public void AddSpacer() => Items.Add(new Spacer());

	protected override SizeF MeasureCore(SizeF available)
	{
		var m = base.MeasureCore(available);
		// The width is capped only while overflow is allowed and the offer is finite; with an
		// infinite offer the full content width is reported and nothing folds.
		if (_allowOverflow && float.IsFinite(available.Width))
			return new SizeF(MathF.Min(m.Width, available.Width), MathF.Max(m.Height, Metrics.ControlHeight + Padding.Vertical));

		return new SizeF(m.Width, MathF.Max(m.Height, Metrics.ControlHeight + Padding.Vertical));
	}

	protected override void DrawCore(ShadowPainter painter)
	{
		if (!ShowBackground) return;
		painter.FillRect(Bounds, painter.Colors.Surface);
		painter.HorizontalRule(Bounds.Left, Bounds.Right, Bounds.Bottom - 0.5f, painter.Colors.Border, 1f);
	}

	/// <summary>
	/// Opt-in Word-style fold. Off, a narrower host offers less by simply handing the panel a smaller
	/// content rectangle, so nothing overflows and this widget behaves exactly as before.
	/// </summary>
	public bool AllowOverflow
	{
		get => _allowOverflow;
		set
		{
			if (_allowOverflow == value) return;
			_allowOverflow = value;
			if (!value)
			{
				// Turning overflow off removes the chevron and un-folds every folded child, so no
				// child stays stuck at zero size once the plain stack takes over.
				if (_chevron is not null) { Orphan(_chevron); _chevron = null; }
				_withChevron = Array.Empty<Widget>();
				foreach (var widget in _overflowed) widget.SetFoldedAway(false);
				_overflowed.Clear();
			}
			InvalidateMeasure();
		}
	}

	/// <summary>Children folded away by the last arrange, in their original left-to-right order.</summary>
	public IReadOnlyList<Widget> OverflowItems => _overflowed;

	/// <summary>
	/// How a folded child appears in the chevron menu. When unset, button-like children produce entries (a
	/// toggle button becomes a checkable item, a split button becomes its actions), separators become menu
	/// separators, labels become headers and spacers are left out; any other control appears as a disabled
	/// entry. Returning <c>null</c> omits the child.
	/// </summary>
	public Func<Widget, MenuItem?>? OverflowMenuItem { get; set; }

	/// <summary>Includes the chevron as the last child while overflow is allowed.</summary>
	public override IReadOnlyList<Widget> Children
	{
		get
		{
			if (!_allowOverflow) return base.Children;
			EnsureChevron();
			var baseChildren = base.Children;
			// The cached array is reused while the child count is unchanged, so each read returns
			// the same instance and overwrites it; a caller that holds on to it sees later
			// contents.
			if (_withChevron is null || _withChevron.Length != baseChildren.Count + 1)
				_withChevron = new Widget[baseChildren.Count + 1];
			for (var i = 0; i < baseChildren.Count; i++)
				_withChevron[i] = baseChildren[i];
			// The chevron is always last, so it paints above the kept items and is the first to be
			// hit near the right edge.
			_withChevron[baseChildren.Count] = _chevron!;
			return _withChevron;
		}
	}

	/// <summary>
	/// Created once overflow is allowed and a child from then on, so the panel's paint order, hit testing and
	/// <c>Children</c> iteration all see the same widget.
	/// </summary>
	private void EnsureChevron()
	{
		if (_chevron is not null) return;
		_chevron = new IconButton(Icon.More, null, "More") { Visible = false };
		_chevron.Click += () =>
		{
			var context = App?.Context;
			if (context is null || _overflowed.Count == 0) return;

			var entries = new List<MenuItem>();
			foreach (var widget in _overflowed)
			{
				// Entries are built when the menu opens, so enabled and checked state reflect the
				// widgets at click time, not at fold time.
				var entry = (OverflowMenuItem ?? DefaultOverflowMenuItem)(widget);
				if (entry is not null) entries.Add(entry);
			}
			if (entries.Count > 0) ContextMenu.ShowBelow(context, _chevron, entries);
		};
		Adopt(_chevron);
	}

	private static MenuItem? DefaultOverflowMenuItem(Widget widget)
	{
		switch (widget)
		{
			case Separator:
				return MenuItem.Separator();
			// ToggleButton is tested before Button so a toggle keeps its checked state; order
			// matters if ToggleButton derives from Button.
			case ToggleButton toggle:
				return new MenuItem(Caption(toggle), toggle.PerformClick, toggle.Icon) { IsEnabled = toggle.IsEffectivelyEnabled, IsChecked = toggle.IsChecked };
			case Button button:
				return new MenuItem(Caption(button), button.PerformClick, button.Icon) { IsEnabled = button.IsEffectivelyEnabled };
			case Label label:
				return MenuItem.Header(label.Text);
			case Spacer:
				return null;
			case SplitButton split:
				return SplitMenuItem(split);
			case IChoiceField choice when choice.ChoiceCount > 0:
				return ChoiceMenuItem(widget, choice);
			default:
				// A control with no command form: present it disabled rather than silently lose it.
				return new MenuItem(widget.AccessibleName ?? widget.GetType().Name, icon: Icon.None) { IsEnabled = false };
		}
	}

	/// <summary>A choice field becomes a submenu of its options, the same shape <see cref="SplitButton"/> uses below.</summary>
	private static MenuItem ChoiceMenuItem(Widget widget, IChoiceField choice)
	{
		var options = new List<MenuItem>();
		for (var i = 0; i < choice.ChoiceCount; i++)
		{
			// Captured per option: a loop variable would make every entry select the last one.
			var chosen = i;
			options.Add(new MenuItem(choice.ChoiceText(i), () => choice.SelectedIndex = chosen) { IsChecked = choice.SelectedIndex == i });
		}
		return new MenuItem(widget.AccessibleName ?? widget.GetType().Name, icon: Icon.None) { SubItems = options, IsEnabled = widget.IsEffectivelyEnabled };
	}

	/// <summary>A split button becomes a submenu whose first entry is its command, then its menu, so opening the menu loses nothing.</summary>
	private static MenuItem SplitMenuItem(SplitButton split)
	{
		// The split button's menu hook runs before its items are copied, so lazily filled menus
		// are populated.
		split.PrepareMenu?.Invoke(split.MenuItems);

		var caption = split.Text.Length > 0 ? split.Text : split.Tooltip ?? split.AccessibleName ?? split.GetType().Name;
		var sub = new List<MenuItem> { new(caption, split.PerformClick, split.Icon) };
		if (split.MenuItems.Count > 0)
		{
			sub.Add(MenuItem.Separator());
			sub.AddRange(split.MenuItems);
		}
		return new MenuItem(split.AccessibleName ?? caption, icon: split.Icon) { SubItems = sub, IsEnabled = split.IsEffectivelyEnabled };
	}

	private static string Caption(Button button)
		=> button.Text.Length > 0 ? button.Text : button.Tooltip ?? button.AccessibleName ?? string.Empty;

	protected override void ArrangeCore(RectF content)
	{
		if (!_allowOverflow)
		{
			base.ArrangeCore(content);
			return;
		}

		EnsureChevron();
		var items = base.Children;
		_overflowed.Clear();

		// Greedy left-to-right fit against the width actually on offer.
		var used = 0f;
		var keep = 0;
		for (var i = 0; i < items.Count; i++)
		{
			var w = items[i].DesiredSize.Width;
			// The 0.5 slack absorbs rounding, so a strip measured at exactly the offered width is
			// not judged to overflow by a sub-pixel difference. Spacing is added after each kept
			// item, so the last item is tested without its trailing gap.
			if (used + w > content.Width + 0.5f) break;
			used += w + Spacing;
			keep++;
		}

		if (keep < items.Count)
		{
			// Second pass only when something failed to fit: width is reserved for the chevron
			// plus one gap, and the fit is redone against the narrower span. A bar that fits
			// without the chevron never loses an item to it.
			_chevron!.Measure(new SizeF(float.PositiveInfinity, content.Height));
			var needed = _chevron.DesiredSize.Width + Spacing;

			used = 0f;
			keep = 0;
			for (var i = 0; i < items.Count; i++)
			{
				var w = items[i].DesiredSize.Width;
				if (used + w > content.Width - needed + 0.5f) break;
				used += w + Spacing;
				keep++;
			}

			// Never strand a rule or a pad: drop trailing separators/spacers behind the chevron. That can only
			// happen when something does not fit, so a bar that already fits folds nothing away.
			while (keep > 0 && items[keep - 1] is Separator or Spacer) keep--;
		}

		var x = content.Left;
		for (var i = 0; i < items.Count; i++)
		{
			var widget = items[i];
			if (i < keep)
			{
				widget.SetFoldedAway(false);
				var w = widget.DesiredSize.Width;
				widget.Arrange(RectF.FromXYWH(x, content.Top, w, content.Height));
				x += w + Spacing;
			}
			else
			{
				_overflowed.Add(widget);
				widget.SetFoldedAway(true);
				// Zero-size rather than off-rect: a hit test that still arrived would otherwise reach it.
				widget.Arrange(RectF.FromXYWH(content.Left, content.Top, 0, 0));
			}
		}

		// The chevron is shown only when the arrange actually folded something; it stays a child
		// either way, just invisible.
		_chevron!.Visible = _overflowed.Count > 0;
		if (_chevron.Visible)
		{
			// The chevron is measured again here because the first-pass measure runs only when
			// items did not fit.
			_chevron.Measure(new SizeF(float.PositiveInfinity, content.Height));
			var cw = _chevron.DesiredSize.Width;
			_chevron.Arrange(RectF.FromXYWH(content.Right - cw, content.Top, cw, content.Height));
		}
	}
}

/// <summary>
/// Bottom line of the window. Left/centre/right are just alignment of normal children; the
/// terminal-style overflow (lower-priority status text crowded out of sight, NOT just clipped) is implemented
/// here, which is what makes a status bar different from a row of labels.
///
/// Measured to its offered width, so truncation is entirely this widget's decision.
/// </summary>
public class StatusBar : StackPanel
{
	protected override AccessibleRole DefaultRole => AccessibleRole.StatusBar;

	private readonly Dictionary<string, StatusSegment> _segments = new(StringComparer.Ordinal);

	/// <summary>
	/// When a status bar is narrower than its segments, drop the lowest-priority ones rather than clip them.
	/// </summary>
	public bool AllowOverflow { get; set; } = true;

	public StatusBar() : base(Orientation.Horizontal, 12f)
	{
		VerticalAlignment = VerticalAlignment.Bottom;
	}

	protected override void OnThemeChanged(Theme theme)
	{
		base.OnThemeChanged(theme);
		var m = theme.Metrics;
		Padding = new Thickness(m.PaddingX, m.GapSmall);
		Spacing = m.PaddingX;
		Height = MathF.Round(m.ControlHeightSmall + m.GapSmall * 0.5f);
	}

	protected override void DrawCore(ShadowPainter painter)
	{
		painter.FillRect(Bounds, painter.Colors.SurfaceMuted);
		painter.HorizontalRule(Bounds.Left, Bounds.Right, Bounds.Top + 0.5f, painter.Colors.Border, painter.Hairline);
	}

	public IReadOnlyDictionary<string, StatusSegment> Segments => _segments;

	/// <summary>Segments folded away by the last measure (terminal-style overflow), lowest priority first.</summary>
	private readonly List<StatusSegment> _overflowed = new();
	public IReadOnlyList<StatusSegment> OverflowSegments => _overflowed;

	public StatusSegment AddSegment(string id, string text = "", Icon icon = Icon.None, string? tooltip = null, Action? onClick = null,
		float minimumWidthInUnits = 0f, int priority = 0)
	{
		var segment = new StatusSegment(id, text, icon)
		{
			Tooltip = tooltip,
			Click = onClick,
			MinimumWidthInUnits = minimumWidthInUnits,
			Priority = priority,
		};
		if (id.Length > 0) _segments[id] = segment;
		Items.Add(segment);
		return segment;
	}

	public Separator AddDivider()
	{
		var rule = new Separator(Orientation.Vertical) { Inset = MathF.Round(6f * Metrics.Scale) };
		Items.Add(rule);
		return rule;
	}

	public Spacer AddStretch()
	{
		var spacer = new Spacer();
		Items.Add(spacer);
		return spacer;
	}

	public StatusSegment? Find(string id) => _segments.TryGetValue(id, out var segment) ? segment : null;
	public void Set(string id, string text)
	{
		if (_segments.TryGetValue(id, out var segment)) segment.Text = text;
	}

	protected override SizeF MeasureCore(SizeF available)
	{
		// The overflow list is rebuilt on every measure, and every segment is reset first so the
		// previous measure's shrink and collapse state never carries over.
		_overflowed.Clear();
		if (!AllowOverflow || !float.IsFinite(available.Width))
		{
			// Fitting to content: nothing shrinks, so nothing folds away.
			foreach (var child in Items)
				if (child is StatusSegment s) { s.SetCollapsed(false); s.SetShrunk(false); }
			return base.MeasureCore(available);
		}

		// Natural width per visible child, then shrink/fold until everything fits.
		var segments = new List<StatusSegment>();
		// visibleCount starts at -1 so it ends as the number of gaps between visible children,
		// e.g. 4 visible children give 3 spacings; Max guards the empty case.
		float total = Padding.Horizontal; var visibleCount = -1;
		foreach (var child in Items)
		{
			if (!child.Visible) continue;
			visibleCount++;
			if (child is StatusSegment s)
			{
				s.SetCollapsed(false); s.SetShrunk(false);
				segments.Add(s);
				total += s.NaturalWidth;
			}
			else
			{
				total += child.Measure(new SizeF(float.PositiveInfinity, available.Height)).Width;
			}
		}
		total += MathF.Max(0f, visibleCount) * Spacing;

		// Lowest priority first: let it give back its slack, then disappear entirely.
		segments.Sort((a, b) =>
		{
			var comparison = a.Priority.CompareTo(b.Priority);
			// Ties on priority break by position, with the later item first, so among equal
			// priorities the rightmost segment shrinks and folds first.
			return comparison != 0 ? comparison : Items.IndexOf(b).CompareTo(Items.IndexOf(a)); // later = more expendable
		});

		// Pass one only shrinks: each segment in expendability order gives up NaturalWidth minus
		// MinimumWidth until the total fits. Savings of half a pixel or less are skipped.
		for (var i = 0; i < segments.Count && total > available.Width + 0.5f; i++)
		{
			var saving = segments[i].NaturalWidth - segments[i].MinimumWidth;
			if (saving <= 0.5f) continue;
			segments[i].SetShrunk(true);
			total -= saving;
		}
		// Pass two collapses whole segments, removing their current width plus one spacing, until
		// the total fits. A collapsed segment is unmarked as shrunk so it reads as folded rather
		// than shrunk.
		for (var i = 0; i < segments.Count && total > available.Width + 0.5f; i++)
		{
			var s = segments[i];
			total -= (s.IsShrunk ? MathF.Min(s.NaturalWidth, s.MinimumWidth) : s.NaturalWidth) + Spacing;
			s.SetCollapsed(true); s.SetShrunk(false);
			_overflowed.Add(s);
		}
		return base.MeasureCore(available);
	}
}

/// <summary>
/// The &quot;2D viewport inside the UI&quot; escape hatch: a native, fully custom-drawn rectangle whose
/// pixel extent is exactly the content box handed to <see cref="Draw2D"/>. The widget knows nothing about
/// what is drawn in it.
/// </summary>
public class CanvasWidget : Widget
{
	protected override AccessibleRole DefaultRole => AccessibleRole.Canvas;
	protected override string DefaultAccessibleName => Tooltip;

	public SizeF PreferredSize { get; set; } = new(160f, 120f);
	public bool Interactive { get; set; } = true;
	public bool ClipToBounds { get; set; } = true;

	public CanvasWidget(Action<ShadowPainter, RectF>? onDraw = null)
	{
		Draw2D = onDraw;
	}

	/// <summary>Paint the interior yourself — called whenever the widget draws, with the exact content rectangle.</summary>
	public Action<ShadowPainter, RectF>? Draw2D { get; set; }

	/// <summary>Optional per-frame advance for animated widgets; return true to stay ticking next frame.</summary>
	public Func<float, bool>? Tick { get; set; }

	/// <summary>Pointer hooks, forwarded with the point the host delivers.</summary>
	public Action<Vector2, PointerButton, ShadowContext>? PointerDown { get; set; }
	public Action<Vector2, ShadowContext>? PointerMove { get; set; }
	public Action<Vector2, PointerButton, bool, ShadowContext>? PointerUp { get; set; }
	public Func<float, float, ShadowContext, bool>? Scroll { get; set; }
	public Action<KeyStroke, ShadowContext>? KeyDown { get; set; }
	public bool Focusable { get; set; }

	public override bool IsInteractive => Interactive;
	public override bool IsFocusable => Focusable;
	public override bool ConsumesPointer => false;
	protected override bool IsLayoutBoundary => true;

	protected override SizeF MeasureCore(SizeF available)
	{
		// An infinite offer on an axis falls back to PreferredSize; a finite offer is taken in
		// full, so the canvas fills whatever it is given. Negative offers clamp to zero.
		var w = float.IsFinite(available.Width) ? available.Width : PreferredSize.Width;
		var h = float.IsFinite(available.Height) ? available.Height : PreferredSize.Height;
		return new SizeF(MathF.Max(w, 0), MathF.Max(h, 0));
	}

	public override bool Update(float deltaSeconds)
	{
		var alive = base.Update(deltaSeconds);
		// A Tick that returns true keeps the widget alive and repainting for the next frame, even
		// if the base update has finished.
		if (Tick is not null && Tick(deltaSeconds)) { InvalidateVisual(); alive = true; }
		return alive;
	}

	protected override void DrawCore(ShadowPainter painter)
	{
		if (Draw2D is null || Bounds.IsEmpty) return;
		var content = ContentBounds;
		if (ClipToBounds) painter.PushClip(content, false);
		Draw2D(painter, content);
		if (ClipToBounds) painter.PopClip();
	}

	public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context) => PointerDown?.Invoke(point, button, context);
	public override void OnPointerMove(Vector2 point, ShadowContext context) => PointerMove?.Invoke(point, context);
	public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context) => PointerUp?.Invoke(point, button, inside, context);
	public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context) => Scroll?.Invoke(delta, deltaHorizontal, context) ?? false;
	public override void OnKeyDown(KeyStroke key, ShadowContext context) => KeyDown?.Invoke(key, context);
}

public class ImageView : Widget
{
	PixelImage? _image;

	protected override AccessibleRole DefaultRole => AccessibleRole.Image;
	protected override string DefaultAccessibleName => Tooltip;

	public PixelImage? Image
	{
		get => _image;
		set
		{
			// A new image with the same column and row counts needs only a repaint; a shape
			// change, or a change to or from null, remeasures.
			var sameShape = _image is not null && value is not null && _image.Columns == value.Columns && _image.Rows == value.Rows;
			_image = value;
			if (sameShape) InvalidateVisual();
			else InvalidateMeasure();
		}
	}

	/// <summary>Sample filter. Upscaled asset glyphs default to smooth; pixel art decals set nearest.</summary>
	public SamplingMode Sampling { get; set; } = SamplingMode.Linear;
	public Icon PlaceholderIcon { get; set; } = Icon.Image;
	public bool Cover { get; set; }
	public bool Natural { get; set; }
	public CornerRadius CornerRadius { get; set; }

	public ImageView(PixelImage? image = null)
	{
		_image = image;
	}

	protected override SizeF MeasureCore(SizeF available)
	{
		if (_image is null) return new SizeF(64f, 64f);
		if (Natural) return new SizeF(_image.Columns, _image.Rows);

		var maxW = float.IsFinite(available.Width) ? available.Width : _image.Columns;
		var maxH = float.IsFinite(available.Height) ? available.Height : _image.Rows;
		// With unbounded height the height follows the aspect ratio of the width, e.g. width 200
		// on a 400x100 image gives height 50. Max(1, Columns) avoids a divide by zero.
		if (!float.IsFinite(available.Height))
			maxH = maxW * _image.Rows / MathF.Max(1f, _image.Columns);
		return new SizeF(maxW, maxH);
	}

	protected override void DrawCore(ShadowPainter painter)
	{
		var content = ContentBounds;
		if (content.IsEmpty) return;

		if (_image is null)
		{
			painter.FillRoundRect(content, CornerRadius, painter.Colors.SurfaceSunken);
			painter.DrawIcon(PlaceholderIcon, content.CenteredSquare(MathF.Min(48f, content.Width * 0.4f)), painter.Colors.TextFaint);
			return;
		}

		var destination = Natural ? RectF.FromXYWH(content.Left, content.Top, _image.Columns, _image.Rows)
			: Cover ? ShadowPainter.FitCover(_image.Columns, _image.Rows, content) : ShadowPainter.FitInside(_image.Columns, _image.Rows, content);

		// Cover and Natural can place the image beyond the content box, and rounded corners need a
		// shaped clip; a plain fit-inside needs no clip.
		var clipped = Cover || Natural || !CornerRadius.IsZero;
		if (clipped) painter.PushClip(content, CornerRadius);
		painter.DrawImage(_image, destination, 1f, Sampling);
		if (clipped) painter.PopClip();
	}
}
