/*
 * RichString is a fluent builder that turns a series of style changes and appends into a
 * TextBlock. It keeps a mutable current style, a stack of saved styles, and a cached layout. Each
 * appended text run or placeholder gets its own clone of the current style. Any change to block
 * settings or content drops the cached layout, and the layout is rebuilt on the next measurement.
 * InlinePlaceholder describes a fixed-size inline box whose width and height are clamped to be
 * non-negative.
 */
using System;
using System.Collections.Generic;
using Solverex.Multimedia.Image;
using RectF = Solverex.Graphics.Canvas.Primitives.RectF;
using TextDirection = Solverex.Graphics.Canvas.Text.Unicode.TextDirection;

namespace Solverex.Graphics.Canvas.Text.Layout;

public sealed class RichString
{
    /// <summary>
    /// Build hands out this same instance, so changes made to it directly do not clear _layout.
    /// </summary>
    private readonly TextBlock _block = new();
    private readonly Stack<TextStyle> _stack = new();
    /// <summary>
    /// Null means stale. It is filled on first access to Layout.
    /// </summary>
    private TextLayoutResult? _layout;
    /// <summary>
    /// Style(Action) edits this object in place. Appends store a Clone() of it, not the live
    /// instance.
    /// </summary>
    private TextStyle _current = new();

    public RichString()
    {
    }

    public RichString(TextStyle baseStyle)
    {
        // A null baseStyle throws. A non-null one is cloned rather than kept by reference.
        _current = baseStyle?.Clone() ?? throw new ArgumentNullException(nameof(baseStyle));
    }

    public RichString MaxWidth(float value) => Configure(block => block.MaxWidth = value);
    public RichString MaxHeight(float value) => Configure(block => block.MaxHeight = value);
    public RichString MaxLines(int value) => Configure(block => block.MaxLines = value);
    public RichString Alignment(ParagraphAlignment value) => Configure(block => block.Alignment = value);
    public RichString Wrapping(TextWrapping value) => Configure(block => block.Wrapping = value);
    public RichString BaseDirection(TextDirection value) => Configure(block => block.BaseDirection = value);
    public RichString FirstLineIndent(float value) => Configure(block => block.FirstLineIndent = value);
    public RichString LineSpacing(float value) => Configure(block => block.ExtraLineSpacing = value);
    public RichString FontManager(FontManager value) => Configure(block => block.FontManager = value);
    public RichString FontMapper(IFontMapper value) => Configure(block => block.FontMapper = value);

    /// <summary>
    /// Every block setting can change line breaking or size, so the cached layout is discarded.
    /// </summary>
    private RichString Configure(System.Action<TextBlock> action)
    {
        action(_block);
        _layout = null;
        return this;
    }

    /// <summary>Saves the current style; a following <see cref="Pop"/> restores it.</summary>
    public RichString Push()
    {
        // A clone is pushed because later in-place edits to _current would otherwise also change
        // the saved entry.
        _stack.Push(_current.Clone());
        return this;
    }

    public RichString Pop()
    {
        // A Pop with no matching Push does nothing and keeps the current style.
        if (_stack.Count > 0)
        {
            _current = _stack.Pop();
        }

        return this;
    }

    public RichString Style(TextStyle style)
    {
        // This replaces the whole current style but leaves the push stack as it is.
        _current = style?.Clone() ?? throw new ArgumentNullException(nameof(style));
        return this;
    }

    public RichString Style(System.Action<TextStyle> configure)
    {
        // The layout is not cleared here, because only later appends read _current.
        configure(_current);
        // The cached resolved font is dropped so that family, weight or size edits take effect on
        // the next run.
        _current.InvalidateResolvedFont();
        return this;
    }

    public RichString FontFamily(params string[] families) => Style(style => style.FontFamilies = families);
    public RichString Typeface(Typeface typeface) => Style(style => style.Typeface = typeface);
    public RichString FontSize(float size) => Style(style => style.FontSize = size);
    public RichString Bold(bool on = true) => Style(style => style.Weight = on ? FontWeight.Bold : FontWeight.Normal);
    public RichString Weight(FontWeight weight) => Style(style => style.Weight = weight);
    public RichString Italic(bool on = true) => Style(style => style.Slant = on ? FontSlant.Italic : FontSlant.Upright);
    public RichString Color(ColorElement color) => Style(style => style.Color = color);
    public RichString BackgroundColor(ColorElement? color) => Style(style => style.BackgroundColor = color);
    public RichString Underline(bool on = true) => Decoration(TextDecoration.Underline, on);
    public RichString StrikeThrough(bool on = true) => Decoration(TextDecoration.LineThrough, on);
    public RichString DecorationStyle(TextDecorationStyle style) => Style(s => s.DecorationStyle = style);
    public RichString LineHeight(float multiplier) => Style(style => style.LineHeightMultiplier = multiplier);
    public RichString LetterSpacing(float spacing) => Style(style => style.LetterSpacing = spacing);
    public RichString BaselineShift(float shift) => Style(style => style.BaselineShift = shift);
    /// <summary>
    /// Superscript and Subscript share FontVariant. For example, Subscript(false) resets to Normal
    /// even if superscript was set.
    /// </summary>
    public RichString Superscript(bool on = true) => Style(style => style.FontVariant = on ? FontVariant.Superscript : FontVariant.Normal);
    public RichString Subscript(bool on = true) => Style(style => style.FontVariant = on ? FontVariant.Subscript : FontVariant.Normal);
    public RichString Halo(ColorElement? color, float width = 2f, float blur = 0f) => Style(style =>
    {
        style.HaloColor = color; style.HaloWidth = width; style.HaloBlur = blur;
    });
    public RichString Tag(object? tag) => Style(style => style.Tag = tag);

    /// <summary>
    /// This sets or clears one flag and keeps the others. For example, with Underline set,
    /// StrikeThrough() gives Underline|LineThrough, and a later Underline(false) leaves only
    /// LineThrough.
    /// </summary>
    private RichString Decoration(TextDecoration flag, bool on) => Style(style =>
        style.Decoration = on ? style.Decoration | flag : style.Decoration & ~flag);

    public RichString Append(string text)
    {
        _block.Append(text, _current.Clone());
        _layout = null;
        return this;
    }

    /// <summary>Appends text followed by a line break, as one styled run.</summary>
    public RichString AppendLine(string text = "") => Append(text + "\n");

    /// <summary>
    /// The break is added as its own run in the current style.
    /// </summary>
    public RichString NewLine() => Append("\n");

    /// <summary>
    /// The configured style applies to this run only, and _current stays unchanged.
    /// </summary>
    public RichString Append(string text, System.Action<TextStyle> configure)
    {
        var style = _current.Clone();
        configure(style);
        style.InvalidateResolvedFont();
        _block.Append(text, style);
        _layout = null;
        return this;
    }

    public RichString AppendPlaceholder(InlinePlaceholder placeholder)
    {
        // The placeholder carries a clone of the current style, just as text runs do.
        _block.AppendPlaceholder(placeholder, _current.Clone());
        _layout = null;
        return this;
    }

    /// <summary>
    /// This empties the block's content only. The current style and the push stack are not changed.
    /// </summary>
    public RichString Clear()
    {
        _block.Clear();
        _layout = null;
        return this;
    }

    public TextBlock Build() => _block;

    /// <summary>
    /// All the measurement properties below go through here, so reading several of them lays out
    /// the text once until the next change.
    /// </summary>
    public TextLayoutResult Layout => _layout ??= _block.Layout();
    public float MeasuredWidth => Layout.Width;
    public float MeasuredHeight => Layout.Height;
    public RectF MeasuredOverhang => Layout.Overhang;
    public int LineCount => Layout.Lines.Count;
    public bool IsTruncated => Layout.WasTruncated;

    /// <summary>
    /// This returns the block's source text, which includes any appended line breaks.
    /// </summary>
    public override string ToString() => _block.SourceText;
}

/// <summary>An inline element that occupies layout space.</summary>
public sealed class InlinePlaceholder
{
    public InlinePlaceholder(float width, float height, InlineAlignment alignment = InlineAlignment.Baseline, object? content = null)
    {
        // Negative sizes are clamped, so a width of -5 becomes 0.
        Width = MathF.Max(0f, width);
        Height = MathF.Max(0f, height);
        Alignment = alignment;
        Content = content;
    }

    public float Width { get; }
    public float Height { get; }
    public InlineAlignment Alignment { get; }
    /// <summary>
    /// This is the only mutable member and may be adjusted after construction.
    /// </summary>
    public float BaselineOffset { get; set; }
    public object? Content { get; }
}
