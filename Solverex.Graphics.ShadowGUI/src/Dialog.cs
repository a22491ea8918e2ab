namespace Solverex.Graphics.ShadowGUI;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

/// <summary>
/// A button of a <see cref="Dialog"/>'s button row: its caption and the result it completes the
/// dialog with. Without a caption of its own it shows the localized word for its result.
/// </summary>
public sealed class DialogButton
{
    private DialogButton(DialogResult result, string? text, string captionKey, ButtonVariant variant)
    {
        Result = result;
        Text = text;
        CaptionKey = captionKey;
        Variant = variant;
    }

    public DialogResult Result { get; }

    /// <summary>The caption given, or null for the localized one.</summary>
    public string? Text { get; }

    internal string CaptionKey { get; }

    internal ButtonVariant Variant { get; }

    /// <summary>The applying response, and the dialog's default: Enter presses it.</summary>
    public static DialogButton Ok(string? text = null) => new(DialogResult.Ok, text, ShadowStrings.DialogOk, ButtonVariant.Primary);

    /// <summary>Closes without applying; Escape gives the same result.</summary>
    public static DialogButton Cancel(string? text = null) => new(DialogResult.Cancel, text, ShadowStrings.DialogCancel, ButtonVariant.Default);

    public static DialogButton Save(string? text = null) => new(DialogResult.Save, text, ShadowStrings.DialogSave, ButtonVariant.Default);
}

/// <summary>
/// A modal card over a dimmed screen: a title, a body that scrolls when it is taller than the
/// surface allows, and a row of <see cref="DialogButton"/>s. A button, or Escape for
/// <see cref="DialogResult.Cancel"/>, asks <see cref="CanClose"/>; when that allows it the dialog
/// closes and <see cref="Completion"/> resolves with the result.
/// </summary>
public class Dialog : WidgetOverlay
{
    /// <summary>The surface width and height the card leaves free, both sides together.</summary>
    private const float SurfaceMarginUnits = 40f;

    private const float PaddingUnits = 20f;

    /// <summary>Between the title, the body and the button row.</summary>
    private const float GapUnits = 16f;

    /// <summary>
    /// Room around the body inside its scroll view, so the focus ring of a control at the body's
    /// edge is not clipped; the scroll view reaches out by as much, so the body still lines up
    /// with the title.
    /// </summary>
    private const float InsetUnits = 4f;

    private readonly string _title;
    private readonly ScrollView _scroller;
    private readonly Border _inset;
    private readonly StackPanel _buttonRow = new(Orientation.Horizontal) { SpacingInUnits = 8f, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly DialogFrame _frame;
    private readonly List<(DialogButton Spec, Button Button)> _buttons = new();
    private readonly TaskCompletionSource<DialogResult> _completion = new();
    private bool _completed;
    private bool _captionsBound;

    public Dialog(string title, Widget? body = null)
    {
        _title = title ?? string.Empty;
        _inset = new Border(body) { PaddingInUnits = new Thickness(InsetUnits) };
        _scroller = new ScrollView(_inset);
        _frame = new DialogFrame(new Label(_title, TextScale.Subtitle, FontWeight.SemiBold), _scroller, _buttonRow);
        Content = _frame;
        Placement = PopupPlacement.Center;
        // Escape goes through CanClose like the Cancel button, rather than closing outright.
        CloseOnEscape = false;
        CloseOnClickOutside = false;
    }

    public override bool IsModal => true;

    protected override string? OverlayName => _title.Length > 0 ? _title : null;

    /// <summary>The content between the title and the buttons; it scrolls when too tall.</summary>
    public Widget? Body
    {
        get => _inset.Child;
        set => _inset.Child = value;
    }

    /// <summary>The card's width at scale 1, narrowed to the surface less the margin.</summary>
    public float PreferredWidthInUnits { get; set; } = 440f;

    /// <summary>
    /// Asked with the result before the dialog closes; false keeps it open. Null allows every
    /// close.
    /// </summary>
    public Func<DialogResult, bool>? CanClose { get; set; }

    /// <summary>
    /// The result of the button that closed the dialog; <see cref="DialogResult.None"/> when it was
    /// closed some other way.
    /// </summary>
    public Task<DialogResult> Completion => _completion.Task;

    /// <summary>
    /// Sets the button row, in the order given, replacing the buttons set before: a subclass
    /// replaces its base's row.
    /// </summary>
    public Dialog WithButtons(params DialogButton[] buttons)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        _buttons.Clear();
        _buttonRow.Items.Clear();
        foreach (var spec in buttons)
        {
            var result = spec.Result;
            var button = new Button(spec.Text ?? Strings[spec.CaptionKey], () => Finish(result)) { Variant = spec.Variant };
            _buttons.Add((spec, button));
            _buttonRow.Items.Add(button);
        }
        return this;
    }

    /// <summary>Scrolls the body so <paramref name="widget"/> shows, once it has been laid out.</summary>
    protected void RevealInBody(Widget widget) => _scroller.ScrollIntoViewWhenArranged(widget);

    public override void OnOpen(ShadowContext context)
    {
        base.OnOpen(context);
        if (!_captionsBound)
        {
            // Built before the dialog had an application, the captions follow its language from
            // here on.
            _captionsBound = true;
            foreach (var (spec, button) in _buttons)
            {
                if (spec.Text is null)
                {
                    string key = spec.CaptionKey;
                    context.Strings.Bind(button, b => b.Text = context.Strings[key]);
                }
            }
        }
        FocusFirstControl(context);
    }

    public override void OnClose(ShadowContext context)
    {
        base.OnClose(context);
        // Closed by something other than a button: the task still resolves.
        if (!_completed)
        {
            _completed = true;
            _completion.TrySetResult(DialogResult.None);
        }
    }

    protected override void LayoutCore(RectF area, ShadowContext context)
    {
        float scale = MathF.Max(0.1f, context.Metrics.Scale);
        _frame.Width = MathF.Min(PreferredWidthInUnits * scale, context.SurfaceBounds.Width - (SurfaceMarginUnits * scale));
        MaximumSize = new SizeF(float.PositiveInfinity, context.SurfaceBounds.Height - (SurfaceMarginUnits * scale));
        base.LayoutCore(area, context);
    }

    public override bool RouteInput(ShadowContext context)
    {
        InputState input = context.Input;
        if (input.KeyPressed(ShadowKey.Escape))
        {
            input.Consume(ShadowKey.Escape);
            Finish(DialogResult.Cancel);
            return true;
        }
        bool handled = base.RouteInput(context);
        // An Enter the focused control left alone presses the default button.
        if (input.KeyPressed(ShadowKey.Enter))
        {
            foreach (var (spec, button) in _buttons)
            {
                if (spec.Result == DialogResult.Ok)
                {
                    input.Consume(ShadowKey.Enter);
                    button.PerformClick();
                    break;
                }
            }
        }
        return handled;
    }

    private void Finish(DialogResult result)
    {
        // Only the first allowed close counts.
        if (_completed) return;
        if (CanClose is { } canClose && !canClose(result)) return;
        _completed = true;
        // Closed before the result is set, so OnClose finds the dialog completed.
        Close();
        _completion.TrySetResult(result);
    }

    /// <summary>
    /// The card's content: the title on top, the buttons at the bottom, and the body between them
    /// taking its own height up to what the surface leaves.
    /// </summary>
    private sealed class DialogFrame : Widget
    {
        private readonly Widget _title;
        private readonly Widget _body;
        private readonly Widget _buttons;
        private readonly Widget[] _children;

        public DialogFrame(Widget title, Widget body, Widget buttons)
        {
            _title = title;
            _body = body;
            _buttons = buttons;
            _children = [title, body, buttons];
            foreach (var child in _children)
            {
                Adopt(child);
            }
            PaddingInUnits = new Thickness(PaddingUnits);
        }

        public override IReadOnlyList<Widget> Children => _children;

        private float Gap => MathF.Round(GapUnits * Metrics.Scale);

        private float Inset => MathF.Round(InsetUnits * Metrics.Scale);

        protected override SizeF MeasureCore(SizeF available)
        {
            float width = MathF.Max(0f, available.Width - Padding.Horizontal);
            var open = new SizeF(width, float.PositiveInfinity);
            float title = _title.Measure(open).Height;
            float buttons = _buttons.Measure(open).Height;
            // Offered unbounded height, the scroll view reports its content's full height.
            float inset = Inset;
            float body = _body.Measure(new SizeF(width + (inset * 2f), float.PositiveInfinity)).Height - (inset * 2f);
            float height = Padding.Vertical + title + Gap + body + (buttons > 0f ? Gap + buttons : 0f);
            return new SizeF(available.Width, MathF.Min(height, available.Height));
        }

        protected override void ArrangeCore(RectF content)
        {
            float title = _title.DesiredSize.Height;
            _title.Arrange(RectF.FromXYWH(content.Left, content.Top, content.Width, title));
            float bottom = content.Bottom;
            float buttons = _buttons.DesiredSize.Height;
            if (buttons > 0f)
            {
                _buttons.Arrange(RectF.FromLTRB(content.Left, bottom - buttons, content.Right, bottom));
                bottom -= buttons + Gap;
            }
            float top = content.Top + title + Gap;
            float inset = Inset;
            _body.Arrange(RectF.FromLTRB(content.Left - inset, top - inset, content.Right + inset, MathF.Max(top, bottom) + inset));
        }
    }
}
