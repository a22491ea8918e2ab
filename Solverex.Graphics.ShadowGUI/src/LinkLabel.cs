using System;
using System.Linq;
using System.Numerics;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>Inline text that acts as a hyperlink: focusable, hand cursor, underlined on hover, and activated by click or <see cref = "ShadowKey.Enter"/> / <see cref = "ShadowKey.Space"/> .</summary>
/// <remarks><see cref = "Click"/> is the general answer; <see cref = "Target"/> is a convenience for the common case of opening a URI through <see cref = "IShadowHost.OpenExternal(string)"/> .</remarks>
public sealed class LinkLabel : Widget
{
	private string _text;

	public LinkLabel(string text = "", Action onClick = null)
	{
		// Text is never null, so measuring and drawing need no null checks.
		_text = text ?? string.Empty;
		Click = onClick;
		Cursor = CursorKind.Hand;
		HorizontalAlignment = HorizontalAlignment.Left;
		VerticalAlignment = VerticalAlignment.Middle;
	}

	public string Text
	{
		get => _text;
		set
		{
			// Compare before the null swap: setting null over empty text still remeasures once,
			// though the text ends up the same.
			if (_text == value) return;
			_text = value ?? string.Empty;
			InvalidateMeasure();
		}
	}

	public TextScale Scale { get; set; }

	/// <summary>Performed on click, and on Enter / Space when focused .</summary>
	public Action Click { get; set; }

	/// <summary>A URI handed to the host when no delegate is attached; lets a label open the user's browser without code per link .</summary>
	public string Target { get; set; }

	protected override AccessibleRole DefaultRole => AccessibleRole.Link;

	/// <summary>
	/// Empty text yields null so the accessible name falls back rather than being announced as
	/// blank.
	/// </summary>
	protected override string DefaultAccessibleName => _text.Length > 0 ? _text : null;

	protected override string DefaultAccessibleValue => Target;

	public override bool IsInteractive => true;

	public override bool IsFocusable => true;

	/// <summary>The hover underline extends a few points past the text box.</summary>
	public override float VisualOverflow => Metrics.FocusWidth + 3;

	protected override Graphics.Canvas.Primitives.SizeF MeasureCore(Graphics.Canvas.Primitives.SizeF available)
	{
		Graphics.Canvas.Text.Font font = Fonts.Get(Scale);

		return new Graphics.Canvas.Primitives.SizeF(MathF.Ceiling(Fonts.MeasureWidth(_text, font)) + Padding.Horizontal, MathF.Ceiling(font.Metrics.LineHeight) + Padding.Vertical);
	}

	protected override void DrawCore(ShadowPainter painter)
	{
		Graphics.Canvas.Text.Font font = Fonts.Get(Scale);

		Multimedia.Image.ColorElement color = !IsEffectivelyEnabled ? Palette.DisabledText : (IsPressed ? Palette.PrimaryActive : Palette.Primary);

		Graphics.Canvas.Primitives.RectF box = ContentBounds;
		float advance = painter.DrawText(_text, box, font, color, HorizontalAlignment.Left, VerticalAlignment.Middle);

		// The threshold keeps a fading hover from drawing an invisible underline; focus always
		// shows it at full strength.
		if (HoverAmount > 0.01f || IsFocused)
		{
			// Two points under the baseline so the rule clears descender-free text; the text
			// advance sets its length, not the box width.
			float baseline = box.Top + FontStack.BaselineInBox(font, box.Height) + 2;
			painter.HorizontalRule(box.Left, box.Left + advance, baseline, Colors.Fade(color, MathF.Max(HoverAmount, IsFocused ? 1 : 0)), 1);
		}

		if (IsFocused) painter.DrawFocusRing(Bounds, new CornerRadius(Metrics.RadiusSmall));
	}

	public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
	{
		if (button != PointerButton.Left || !inside) return;
		Activate(context);
	}

	public override void OnKeyDown(KeyStroke key, ShadowContext context)
	{
		if ((key.Key != ShadowKey.Enter) && (key.Key != ShadowKey.Space)) return;
		// The key is consumed first so Enter or Space does not also reach other handlers after
		// activation.
		context.Input.Consume(key.Key);
		Activate(context);
	}

	/// <summary>
	/// Click takes precedence; Target is only opened when no delegate is attached, and nothing
	/// happens without a host.
	/// </summary>
	private void Activate(ShadowContext context)
	{
		if (Click is not null)
		{
			Click();
			return;
		}

		if (!string.IsNullOrEmpty(Target)) context.Host?.OpenExternal(Target);
	}
}
