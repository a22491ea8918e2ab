/*
 * Text label widgets: Label measures and draws one string in a font resolved from either an
 * explicit size or a text scale, and the two sealed subclasses preset caption and heading styles.
 * Measuring and drawing share one cached wrapped layout, reused only while the requested width
 * stays within half a unit and the font registry's generation is unchanged. The Text, Scale,
 * FontWeight, Slant, FontSize and Overflow setters discard that cache and invalidate measure,
 * while Color and IsMuted only invalidate the visual. Wrap overflow goes through the paragraph
 * layout engine, and the other modes draw the string directly, clipped or ellipsized as chosen.
 */
namespace Solverex.Graphics.ShadowGUI;

using System.Numerics;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Rendering;
using Solverex.Multimedia.Image;

/// <summary>A text label. Always sized to its text; never a layout frame.</summary>
public class Label : Widget
{
    protected override AccessibleRole DefaultRole => AccessibleRole.Label;

    protected override string? DefaultAccessibleName => _text.Length > 0 ? _text : null;

    string _text = string.Empty;
    TextScale _scale;
    FontWeight _weight = FontWeight.Normal;
    FontSlant _slant;
    /// <summary>
    /// NaN means no explicit size, so ResolveFont picks the font from the scale instead.
    /// </summary>
    float _explicitSize = float.NaN;
    TextOverflow _overflow;
    TextLayoutResult? _layout;
    /// <summary>
    /// A width of -1 together with a generation of -1 marks that no layout has been built yet.
    /// </summary>
    float _layoutWidth = -1;
    int _fontGeneration = -1;
    ColorElement? _color;

    public HorizontalAlignment TextAlignment { get; set; } = HorizontalAlignment.Left;
    public VerticalAlignment TextVerticalAlignment { get; set; } = VerticalAlignment.Middle;

    public Label()
    {
    }

    public Label(string text)
    {
        _text = text ?? string.Empty;
    }

    public Label(string text, TextScale scale, FontWeight weight = FontWeight.Normal)
    {
        _text = text ?? string.Empty;
        _scale = scale;
        _weight = weight;
    }

    public string Text
    {
        get => _text;
        set
        {
            string next = value ?? string.Empty;
            if (_text != next)
            {
                _text = next;
                DropLayout();
                InvalidateMeasure();
            }
        }
    }

    public TextScale Scale
    {
        get => _scale;
        set { if (_scale != value) { _scale = value; DropLayout(); InvalidateMeasure(); } }
    }

    public FontWeight FontWeight
    {
        get => _weight;
        set { if (_weight != value) { _weight = value; DropLayout(); InvalidateMeasure(); } }
    }

    public FontSlant Slant
    {
        get => _slant;
        set { if (_slant != value) { _slant = value; DropLayout(); InvalidateMeasure(); } }
    }

    public float FontSize
    {
        get => _explicitSize;
        set
        {
            // Equals is used because NaN != NaN is true, so assigning NaN to an already-NaN size
            // would otherwise drop the layout and remeasure every time.
            if (!_explicitSize.Equals(value))
            {
                _explicitSize = value;
                DropLayout();
                InvalidateMeasure();
            }
        }
    }

    /// <summary>What to do when the text does not fit.</summary>
    public TextOverflow Overflow
    {
        get => _overflow;
        set { if (_overflow != value) { _overflow = value; DropLayout(); InvalidateMeasure(); } }
    }

    public ColorElement? Color
    {
        get => _color;
        set
        {
            _color = value;
            InvalidateVisual();
        }
    }

    public float Tracking { get; set; }

    public int MaximumLines { get; set; }

    bool _muted;

    public bool IsMuted
    {
        get => _muted;
        set
        {
            if (_muted != value)
            {
                _muted = value;
                InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// Clearing the explicit color lets ResolveColor fall back to the muted palette entry;
    /// returning this allows chaining after construction.
    /// </summary>
    public Label Muted()
    {
        _color = null;
        IsMuted = true;
        return this;
    }

    /// <summary>
    /// With an explicit size, the Code scale still selects the monospace role, so FontSize 13 with
    /// TextScale.Code gives a 13-unit monospace font.
    /// </summary>
    public Font ResolveFont()
        => !float.IsNaN(_explicitSize)
            ? Fonts.Get(_explicitSize, _weight, _scale == TextScale.Code ? FontRole.Monospace : FontRole.Ui, _slant)
            : Fonts.Get(_scale, _weight, _slant);

    private void DropLayout()
    {
        _layout = null;
        _layoutWidth = -1;
    }

    protected override Solverex.Graphics.Canvas.Primitives.SizeF MeasureCore(Solverex.Graphics.Canvas.Primitives.SizeF available)
    {
        if (_text.Length == 0)
        {
            // An empty label still reserves a line so that it can be set afterwards without the layout changing.
            var empty = ResolveFont();
            return new Solverex.Graphics.Canvas.Primitives.SizeF(Padding.Horizontal, MathF.Ceiling(empty.Metrics.LineHeight) + Padding.Vertical);
        }
        var font = ResolveFont();
        // An infinite available width stays infinite here, which skips wrapping below and measures
        // a single line.
        float width = MathF.Max(0, available.Width - Padding.Horizontal);
        // Wrapping needs a finite, positive width to break against; otherwise the label is
        // measured as one line of its full text width.
        if (_overflow == TextOverflow.Wrap && float.IsFinite(width) && width > 0)
        {
            var layout = EnsureLayout(width, font);
            return new Solverex.Graphics.Canvas.Primitives.SizeF(MathF.Ceiling(layout.Width) + Padding.Horizontal, MathF.Ceiling(layout.Height) + Padding.Vertical);
        }
        float textWidth = Fonts.MeasureWidth(_text, font, Tracking);
        return new Solverex.Graphics.Canvas.Primitives.SizeF(MathF.Ceiling(textWidth) + Padding.Horizontal, MathF.Ceiling(font.Metrics.LineHeight) + Padding.Vertical);
    }

    private TextLayoutResult EnsureLayout(float width, Font font)
    {
        int generation = Fonts.Generation;
        // The half-unit tolerance absorbs rounding between measure and draw: a layout built at
        // 200.2 is reused for 200.6 (difference 0.4) but rebuilt for 200.8.
        if (_layout != null && MathF.Abs(_layoutWidth - width) < 0.5f && _fontGeneration == generation)
        {
            return _layout;
        }
        // MaxWidth is floored at 1 so the layout engine never receives a zero width.
        var block = new TextBlock { DefaultStyle = new TextStyle { Typeface = font.Typeface, FontFamilies = [font.Typeface.FamilyName], FontSize = font.Size, Weight = _weight, Slant = _slant, Color = ResolveColor(), LetterSpacing = Tracking, LineHeightMultiplier = Fonts.Typography.LineSpacing }, MaxWidth = MathF.Max(1, width), MaxLines = MaximumLines, Alignment = TextAlignment switch { HorizontalAlignment.Center => ParagraphAlignment.Center, HorizontalAlignment.Right => ParagraphAlignment.Right, _ => ParagraphAlignment.Left } };
        block.Append(_text);
        _layout = block.Layout();
        _layoutWidth = width;
        _fontGeneration = generation;
        return _layout;
    }

    private ColorElement ResolveColor()
        => _color ?? (IsEffectivelyEnabled ? (_muted ? Palette.TextMuted : Palette.Text) : Palette.DisabledText);

    protected override void DrawCore(ShadowPainter painter)
    {
        if (_text.Length == 0)
        {
            return;
        }
        var content = ContentBounds;
        if (content.IsEmpty)
        {
            return;
        }
        var font = ResolveFont();
        var color = ResolveColor();
        if (_overflow == TextOverflow.Wrap)
        {
            var layout = EnsureLayout(content.Width, font);
            // The block is placed inside the content box, for example a content top of 10, height
            // 40 and layout height 24 centers to 10 + 8 = 18, rounded to a whole unit when drawn.
            float top = TextVerticalAlignment switch
            {
                VerticalAlignment.Middle => content.Top + ((content.Height - layout.Height) * 0.5f),
                VerticalAlignment.Bottom => content.Bottom - layout.Height,
                _ => content.Top
            };
            painter.DrawTextLayout(layout, content.Left, MathF.Round(top), new TextRenderOptions { ForcedColor = color });
            return;
        }
        if (_overflow == TextOverflow.Clip)
        {
            // The clip is pushed only for Clip and popped after DrawText, so the push and pop stay
            // paired; Ellipsis is passed to DrawText as a flag instead.
            painter.PushClip(content);
        }
        painter.DrawText(_text, content, font, color, TextAlignment, TextVerticalAlignment, Tracking, _overflow == TextOverflow.Ellipsis);
        if (_overflow == TextOverflow.Clip)
        {
            painter.PopClip();
        }
    }
}

/// <summary>Small muted caption text.</summary>
public sealed class Caption : Label
{
    public Caption(string text = "") : base(text, TextScale.Caption, FontWeight.Normal)
    {
        // Set after the base constructor so captions start in the muted palette color unless a
        // color is assigned.
        IsMuted = true;
    }
}

/// <summary>Prominent heading text.</summary>
public sealed class Heading(string text = "", TextScale scale = TextScale.Title) : Label(text, scale, FontWeight.SemiBold)
{
    /// <summary>
    /// Headings report the heading role and use semibold weight at the title scale unless another
    /// scale is given.
    /// </summary>
    protected override AccessibleRole DefaultRole => AccessibleRole.Heading;
}
