using System;
using System.Linq;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>Draws a glyph from the built-in icon set.</summary>
public sealed class IconView : Widget
{
	private Icon _icon;

	/// <summary>
	/// NaN means no explicit size, so the glyph follows Metrics.IconSize until a number is set.
	/// </summary>
	private float _size = float.NaN;

	public IconView(Icon icon = Icon.None, float size = float.NaN)
	{
		_icon = icon;
		_size = size;
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Middle;
	}

	/// <summary>The glyph displayed.</summary>
	public Icon Icon
	{
		get => _icon;
		set
		{
			if (_icon == value) return;
			_icon = value;
			InvalidateVisual();
		}
	}

	/// <summary>Glyph size in points. NaN uses [ShadowMetrics.IconSize] .</summary>
	public float Size
	{
		get => _size;
		set
		{
			// Equals rather than == so that assigning NaN over NaN counts as no change; == would
			// always report a change and remeasure.
			if (_size.Equals(value)) return;
			_size = value;
			InvalidateMeasure();
		}
	}

	/// <summary>Glyph colour; when null it follows the enabled/disabled text colour.</summary>
	public Multimedia.Image.ColorElement? Color { get; set; }

	/// <summary>Draws the glyph filled instead of as an outline.</summary>
	public bool Filled { get; set; }

	/// <summary>Outline width in points; NaN uses the glyph default .</summary>
	public float StrokeWidth { get; set; } = float.NaN;

	/// <summary>
	/// With NaN the size follows the metrics, e.g. a 16-point metric gives a 16x16 glyph box before
	/// padding.
	/// </summary>
	private float EffectiveSize => float.IsNaN(_size) ? Metrics.IconSize : _size;

	protected override AccessibleRole DefaultRole => AccessibleRole.Icon;

	/// <summary>Icons carry their meaning in the <see cref = "Widget.Tooltip"/> ; with none there is nothing to say.</summary>
	protected override string DefaultAccessibleName => Tooltip;

	protected override Graphics.Canvas.Primitives.SizeF MeasureCore(Graphics.Canvas.Primitives.SizeF available)
	{
		float pixels = EffectiveSize;
		return new Graphics.Canvas.Primitives.SizeF(pixels + Padding.Horizontal, pixels + Padding.Vertical);
	}

	protected override void DrawCore(ShadowPainter painter)
	{
		// An empty icon still keeps its measured space; only drawing is skipped.
		if (_icon == Icon.None) return;

		Multimedia.Image.ColorElement color = Color
				?? (IsEffectivelyEnabled ? Palette.Text : Palette.DisabledText);

		Graphics.Canvas.Primitives.RectF square = ContentBounds.CenteredSquare(EffectiveSize);
		// -1 tells the painter to use the glyph's own stroke width when StrokeWidth is NaN.
		if (Filled) painter.DrawIconFilled(_icon, square, color); else painter.DrawIcon(_icon, square, color, StrokeWidth is float width && !float.IsNaN(width) ? width : -1f);
	}
}
