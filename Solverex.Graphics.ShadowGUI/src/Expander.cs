/*
 * A collapsible section: a clickable header row with a rotating chevron, optional icon and title,
 * sits above one content widget whose visible height animates between zero and its full height.
 * The reveal fraction in _reveal, from 0 collapsed to 1 expanded, drives it all. MeasureCore
 * reserves header height plus content height times that fraction, DrawCore turns the chevron by 90
 * degrees times it, and DrawChildren clips the content below the header. IsExpanded only sets the
 * animation target; Update steps it each frame, re-measuring while it moves, and hides the content
 * once a collapse settles.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Header + revealable content (WPF Expander / VS collapsed group). The
/// header shows a right-arrow that rotates to point down while the content
/// slides open.
/// </summary>
public class Expander : Widget
{
    private Widget? _content;
    private Widget[] _children = Array.Empty<Widget>();
    /// <summary>
    /// Eases toward 0 or 1; its current value is the fraction of the content height that layout
    /// reserves.
    /// </summary>
    private SmoothValue _reveal;
    private string _title;
    private bool _expanded = true;
    /// <summary>
    /// NaN selects the theme-derived default computed in EffectiveHeaderHeight.
    /// </summary>
    private float _headerHeight = float.NaN;

    protected override AccessibleRole DefaultRole => AccessibleRole.Group;
    protected override string? DefaultAccessibleName => _title.Length > 0 ? _title : null;
    public override AccessibleState AccessibleState =>
        base.AccessibleState | (_expanded ? AccessibleState.Expanded : 0);

    public Expander(string title = "", Widget? content = null, bool expanded = true)
    {
        _title = title;
        _expanded = expanded;
        // Snap sets the starting value without animating, so a control built collapsed starts at
        // header height only.
        _reveal.Snap(expanded ? 1 : 0);
        // Going through the Content setter adopts the child and fills _children.
        Content = content;
        Cursor = CursorKind.Hand;
    }

    public string Title
    {
        get => _title;
        // A null assignment is stored as an empty string, so _title.Length in
        // DefaultAccessibleName stays valid.
        set { if (_title != value) { _title = value ?? string.Empty; InvalidateVisual(); } }
    }

    public Icon Icon { get; set; } = Icon.None;

    public Widget? Content
    {
        get => _content;
        set
        {
            // Reassigning the same widget returns early instead of orphaning and re-adopting it.
            if (ReferenceEquals(_content, value)) return;
            Orphan(_content);
            _content = value;
            // Children is either empty or a one-element array mirroring _content.
            _children = value is null ? Array.Empty<Widget>() : new[] { value };
            Adopt(value);
            InvalidateMeasure();
        }
    }

    public override IReadOnlyList<Widget> Children => _children;

    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            _reveal.Target = value ? 1 : 0;
            // Content is made visible on either toggle so it can be drawn while sliding; on
            // collapse Update hides it only after the reveal reaches about zero.
            if (_content is not null) _content.Visible = true; // animate open
            InvalidateMeasure();
            ExpandedChanged?.Invoke(value);
        }
    }

    public event Action<bool>? ExpandedChanged;

    /// <summary>NaN = the control height plus a small scaled margin.</summary>
    public float HeaderHeight
    {
        get => _headerHeight;
        set { if (!_headerHeight.Equals(value)) { _headerHeight = value; InvalidateMeasure(); } }
    }

    /// <summary>
    /// For example, at Scale 1.5 the default is ControlHeight plus Round(3), i.e. ControlHeight +
    /// 3.
    /// </summary>
    public float EffectiveHeaderHeight => float.IsNaN(_headerHeight) ? Metrics.ControlHeight + Round(2 * Metrics.Scale) : _headerHeight;

    public override bool IsInteractive => true;
    public override bool IsFocusable => true;

    protected override SizeF MeasureCore(SizeF available)
    {
        float width = MathF.Max(0, available.Width - Padding.Horizontal);
        // Height is unbounded so the content reports its full natural height even while partly
        // hidden; the result is kept for ArrangeCore.
        _contentSize = (_content?.Measure(new SizeF(width, float.PositiveInfinity))) ?? SizeF.Empty;
        // For example, content 200 tall at reveal 0.25 reserves 50 below the header.
        float revealedContentHeight = _contentSize.Height * _reveal.Value;
        return new SizeF(MathF.Max(width, _contentSize.Width) + Padding.Horizontal,
                         EffectiveHeaderHeight + revealedContentHeight + Padding.Vertical);
    }

    protected override void ArrangeCore(RectF content)
    {
        content.CutTop(EffectiveHeaderHeight, out var body);
        // Content is arranged at its full height rather than the revealed part; DrawChildren clips
        // what falls outside the area below the header.
        _content?.Arrange(RectF.FromXYWH(body.Left, body.Top, body.Width, _contentSize.Height));
    }

    private SizeF _contentSize;

    public override bool Update(float deltaSeconds)
    {
        bool animating = base.Update(deltaSeconds);
        // Step returns true while the value is still moving, and each step re-measures so the
        // parent layout follows the growing or shrinking height.
        if (_reveal.Step(deltaSeconds, Theme.Motion.GlideSpeed))
        {
            InvalidateMeasure();
            animating = true;
        }
        else if (!_expanded && _content is not null && _content.Visible && _reveal.Value <= 0.001f)
        {
            // Runs only once a collapse has settled at or below 0.001, so the content stays
            // drawable throughout the closing animation.
            _content.Visible = false;
        }
        return animating;
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        var palette = painter.Colors;
        var rect = ContentBounds;
        var header = RectF.FromXYWH(rect.Left, rect.Top, rect.Width, EffectiveHeaderHeight);
        if (HoverAmount > 0.01f)
            painter.FillRoundRect(header, new CornerRadius(painter.Metrics.RadiusSmall),
                Colors.Fade(palette.Hover, HoverAmount));
        float scale = painter.Metrics.Scale;
        float chevron = Round(14 * scale);
        var chevronRect = RectF.FromXYWH(header.Left + Round(4 * scale), header.MidY - chevron * 0.5f, chevron, chevron);
        painter.Save();
        painter.Canvas.Translate(chevronRect.MidX, chevronRect.MidY);
        // Rotating between the two translations turns the arrow about its own centre:
        // right-pointing at reveal 0, pointing down at 1; Save and Restore keep the transform off
        // the title.
        painter.Canvas.RotateDegrees(90 * _reveal.Value);
        painter.Canvas.Translate(-chevronRect.MidX, -chevronRect.MidY);
        painter.DrawIcon(Icon.ChevronRight, chevronRect, palette.TextMuted, painter.Metrics.IconStroke);
        painter.Restore();
        var textRect = RectF.FromLTRB(chevronRect.Right + Round(6 * scale), header.Top, header.Right, header.Bottom);
        if (Icon != Icon.None)
        {
            float iconSize = painter.Metrics.IconSize;
            painter.DrawIcon(Icon, RectF.FromXYWH(textRect.Left, header.MidY - iconSize * 0.5f, iconSize, iconSize), palette.TextMuted);
            // With an icon, the title moves right by the icon size plus a 6-unit scaled gap.
            textRect = RectF.FromLTRB(textRect.Left + iconSize + Round(6 * scale), textRect.Top, textRect.Right, textRect.Bottom);
        }
        painter.DrawText(_title, textRect, painter.Fonts.Get(TextScale.Body, FontWeight.SemiBold),
            palette.Text, HorizontalAlignment.Left, VerticalAlignment.Middle, 0, ellipsize: true);
        if (IsFocused)
            painter.DrawFocusRing(header, new CornerRadius(painter.Metrics.RadiusSmall));
    }

    protected override void DrawChildren(ShadowPainter painter)
    {
        // Fully collapsed content is not drawn at all.
        if (_reveal.Value <= 0.001f) return;
        // Content grows downward during animation; clip to the area below the header.
        var rect = ContentBounds;
        painter.PushClip(RectF.FromLTRB(rect.Left, rect.Top + EffectiveHeaderHeight, rect.Right, rect.Bottom));
        base.DrawChildren(painter);
        painter.PopClip();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left) return;
        // Only left clicks within the header band toggle; the band starts at Bounds.Top +
        // Padding.Top.
        if (point.Y <= Bounds.Top + Padding.Top + EffectiveHeaderHeight)
            IsExpanded = !IsExpanded;
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        if (key.Key is not (ShadowKey.Enter or ShadowKey.Space)) return;
        IsExpanded = !IsExpanded;
        context.Input.Consume(key.Key);
    }

    protected internal override void AdoptStateFrom(Widget previous)
    {
        base.AdoptStateFrom(previous);
        // Only the reveal animation is carried over from the replaced Expander; _expanded keeps
        // the value this instance was constructed with.
        if (previous is Expander old) _reveal = old._reveal;
    }
}
