/*
 * Edits text through a cached layout of a display string, which is the committed text, masked when
 * a password character is set, with any live input-method draft spliced in at the caret. Pointer,
 * keyboard, typed text and input-method calls all end in Insert, DeleteBack or DeleteForward,
 * which build the new string and hand it to SetTextInternal. That method replaces the text, clamps
 * caret and anchor, drops the cached layout, scrolls the caret into view and raises events. The
 * cache is keyed only on content width and font generation, so any other change to glyphs must
 * call DropLayout. Undo and redo keep whole-text snapshots with caret and anchor, and the nested
 * client relays changes to the platform input method.
 */
using System.Numerics;
using System.Text;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Rendering;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;
/// <summary>
/// A text field that lays out with <see cref="TextBlock"/>, so it wraps, shows a caret,
/// and hit-tests exactly where the glyphs render. By default it is a single line; set
/// <see cref="AcceptsReturn"/> for an editor-like text area.
/// </summary>
/// <remarks>
/// Editing keeps the string authoritative and re-lays out only on change. Undo
/// coalesces consecutive edits of the same kind.
/// </remarks>
public class TextBox : Widget {

    /// <summary>
    /// A null argument becomes empty text, and caret and anchor both start at the end, so the
    /// selection is empty. Each registered shortcut stroke calls OnKeyDown with that same stroke,
    /// so a shortcut takes the same switch and guards as a direct key press.
    /// </summary>
    public TextBox(string text = "") {
        _text = text ?? "";
        _caret = new CaretPosition(_text.Length);
        _anchor = _text.Length;
        Cursor = CursorKind.Text;
        VerticalAlignment = VerticalAlignment.Middle;
        Accelerators = new AcceleratorTable("text editing");
        foreach (ShadowKey key in new[] { ShadowKey.A, ShadowKey.C, ShadowKey.X, ShadowKey.V, ShadowKey.Z, ShadowKey.Y }) {
            var stroke = AcceleratorTable.Command(key);
            Accelerators.Register(new Accelerator(stroke, "text." + key, _ => OnKeyDown(stroke, _)));
        }
        // Shift plus Command+Z is registered on its own, because the loop above only registers the
        // unshifted strokes.
        var redo = AcceleratorTable.Command(ShadowKey.Z, shift: true);
        Accelerators.Register(new Accelerator(redo, "text.redo", _ => OnKeyDown(redo, _)));
    }
    /// <summary>
    /// The default char value means no mask, so any other value makes the field report itself as a
    /// password box.
    /// </summary>
    protected override AccessibleRole DefaultRole =>
        _passwordChar != default ? AccessibleRole.PasswordBox : AccessibleRole.TextBox;
    /// <summary>
    /// A non-empty placeholder becomes the accessible name when no other name is given.
    /// </summary>
    protected override string? DefaultAccessibleName =>
        PlaceholderText.Length > 0 ? PlaceholderText : null;
    protected override string? DefaultAccessibleValue =>
        // Assistive tools report a password field's characters plainly, so a
        // masked value must not reach them.
        _passwordChar != default ? null : _text;

    /// <summary>
    /// Adds the read-only flag to whatever state the base widget reports.
    /// </summary>
    public override AccessibleState AccessibleState =>
        base.AccessibleState | (_readOnly ? AccessibleState.ReadOnly : AccessibleState.None);

    /// <summary>
    /// Snapshots taken before each edit; the last element is the most recent, and Undo and Redo
    /// move entries between the two lists.
    /// </summary>
    private readonly List<UndoStep> _undo = [];
    private readonly List<UndoStep> _redo = [];
    /// <summary>
    /// The caret is the active end of the selection and the anchor its fixed end, so the anchor may
    /// lie after the caret in a backward selection.
    /// </summary>
    private CaretPosition _caret;
    private int _anchor;
    /// <summary>
    /// Pixel offsets subtracted from the content origin in TextOrigin; both stay at or above zero.
    /// </summary>
    private float _scrollX;
    private float _scrollY;
    /// <summary>
    /// Input time of the last RestartBlink; the blink phase is measured from it.
    /// </summary>
    private double _caretBlinkAt;
    private Thickness? _insetOverride;
    private float? _fontSizeOverride;
    private string _text = "";
    private string _placeholder = "";
    private TextLayoutResult? _layout;
    /// <summary>
    /// A width of -1 marks the cache as dropped; EnsureLayout also rebuilds whenever the cached
    /// layout is null.
    /// </summary>
    private float _layoutWidth = -1f;
    /// <summary>
    /// The Fonts.Generation value the cached layout was built with; a mismatch forces a rebuild
    /// after fonts change.
    /// </summary>
    private int _fontGeneration = -1;
    private bool _caretShown = true;
    private bool _multiline;
    private char _passwordChar;
    /// <summary>
    /// The caret offset inside the composition draft, not inside the text.
    /// </summary>
    private int _compositionCaret;
    private bool _readOnly;
    private TextBoxInputMethodClient? _client;
    private bool _singleLineLayout;
    /// <summary>
    /// The word found by a double-click, kept while dragging so the selection grows word by word;
    /// -1 means no word drag is in progress.
    /// </summary>
    private int _selectWordAnchorStart = -1, _selectWordAnchorEnd = -1;

    private ControlSize _size = ControlSize.Normal;
    private bool _ownsUndo = true;
    private int _visibleLines = 4;
    private VerticalAlignment _verticalTextAlignment = VerticalAlignment.Middle;
    /// <summary>
    /// The input-method draft. It is drawn but never part of _text until the engine commits it
    /// through OnTextInput.
    /// </summary>
    private string _composition = "";

    /// <summary>Whether a text area wraps its lines at the field width.</summary>
    public bool WrapText { get; set; } = true;

    /// <summary>Whether the focus ring is drawn while the field has focus.</summary>
    public bool ShowFocusRing { get; set; } = true;

    /// <summary>
    /// Whether this instance owns undo/redo commands such as Ctrl/Cmd+Z. Presentation
    /// textboxes inside a larger document command system disable this and forward their
    /// own shortcuts instead.
    /// </summary>
    public bool OwnsUndo {
        // Turning this off removes the Z, Y and Shift+Z strokes from the table, and OnKeyDown also
        // checks the flag, so those keys then pass through unconsumed. Turning it back on
        // registers the same three strokes again.
        get => _ownsUndo;
        set {
            if (_ownsUndo == value) { return; }
            _ownsUndo = value;
            var undo = AcceleratorTable.Command(ShadowKey.Z);
            var redoY = AcceleratorTable.Command(ShadowKey.Y);
            var redoShift = AcceleratorTable.Command(ShadowKey.Z, shift: true);
            if (value) {
                Accelerators.Register(new Accelerator(undo, "text." + ShadowKey.Z, _ => OnKeyDown(undo, _)));
                Accelerators.Register(new Accelerator(redoY, "text." + ShadowKey.Y, _ => OnKeyDown(redoY, _)));
                Accelerators.Register(new Accelerator(redoShift, "text.redo", _ => OnKeyDown(redoShift, _)));
            } else {
                Accelerators.Unregister(undo);
                Accelerators.Unregister(redoY);
                Accelerators.Unregister(redoShift);
            }
        }
    }

    #region Content

    /// <summary>The text. Assigning it records an undo step and moves the caret to the end.</summary>
    public string Text {
        // Assigning the same value does nothing and records no undo step. The draft is dropped
        // first so it cannot linger at a caret that no longer fits. The step uses Other, so it
        // never merges with typing, and caret and anchor both move to the new end.
        get => _text;
        set {
            var next = value ?? "";
            if (_text == next) { return; }
            AbandonComposition();
            PushUndo(UndoKind.Other);
            SetTextInternal(next, next.Length, next.Length);
        }
    }

    /// <summary>Text shown, dimmed, while the box is empty.</summary>
    public string Placeholder {
        get => _placeholder;
        set {
            // A null value is stored as empty, and only a repaint is needed because the
            // placeholder is drawn separately from the layout.
            _placeholder = value ?? "";
            InvalidateVisual();
        }
    }

    protected virtual string PlaceholderText => _placeholder;

    /// <summary>Whether Enter inserts a newline (a text area) instead of submitting.</summary>
    public bool AcceptsReturn {
        // Besides the layout, this flag decides whether Enter inserts a newline, whether pasted
        // newlines survive, whether Up and Down move lines, and whether the wheel and drags scroll
        // vertically.
        get => _multiline;
        set {
            if (_multiline == value) { return; }
            _multiline = value;
            ApplyLayoutPersonality();
        }
    }

    /// <summary>
    /// Forces a one-line layout even when <see cref="AcceptsReturn"/> keeps
    /// committed newlines.
    /// </summary>
    public bool SingleLineLayout {
        get => _singleLineLayout;
        set {
            if (_singleLineLayout == value) { return; }
            _singleLineLayout = value;
            ApplyLayoutPersonality();
        }
    }

    /// <summary>
    /// Only this combined flag controls wrapping, line spacing, vertical inset and height. For
    /// example, AcceptsReturn with SingleLineLayout keeps newlines but measures at the one-line
    /// field height.
    /// </summary>
    private bool LaysOutAsTextArea => _multiline && !_singleLineLayout;

    /// <summary>
    /// Wrapping and line spacing depend on the personality, so the cached layout must be dropped,
    /// and the field height changes too.
    /// </summary>
    private void ApplyLayoutPersonality() {
        VerticalAlignment = _multiline ? VerticalAlignment.Top :
            VerticalAlignment.Middle;
        DropLayout();
        InvalidateMeasure();
    }

    /// <summary>
    /// Vertical alignment of text that does not scroll within the field.
    /// </summary>
    public VerticalAlignment VerticalTextAlignment {
        get => _verticalTextAlignment;
        set {
            if (_verticalTextAlignment != value) {
                _verticalTextAlignment = value;
                InvalidateVisual();
            }
        }
    }

    /// <summary>Lines of a multiline field before it scrolls.</summary>
    public int VisibleLines {
        get => _visibleLines;
        set {
            // Values below one clamp to one, so 0 or -3 gives a single visible line.
            _visibleLines = Math.Max(1, value);
            InvalidateMeasure();
        }
    }

    /// <summary>Masks the display (a password). The real text is still the value.</summary>
    public char PasswordChar {
        get => _passwordChar;
        // BodyText is built from the mask, so the cached layout is stale as soon as the mask
        // changes.
        set {
            if (_passwordChar != value) {
                _passwordChar = value;
                DropLayout();
                InvalidateVisual();
            }
        }
    }

    /// <summary>Read-only renders the value with a muted surface and no caret.</summary>
    public bool IsReadOnly {
        get => _readOnly;
        set {
            if (_readOnly == value) {
                return;
            }
            // Becoming read-only discards any draft and tells the engine to reset; becoming
            // editable needs nothing more.
            _readOnly = value;
            if (value) {
                AbandonComposition();
            }
        }
    }

    /// <summary>Maximum length; 0 is unlimited. Paste and typing both respect it.</summary>
    public int MaximumLength { get; set; }

    #endregion

    #region Presentation

    /// <summary>
    /// Box height, inset and font scale.
    /// </summary>
    public ControlSize Size {
        get => _size;
        set {
            // Size feeds the font scale, the horizontal inset and the field height, so both layout
            // and measure are invalidated.
            if (_size != value) {
                _size = value;
                DropLayout();
                InvalidateMeasure();
            }
        }
    }

    /// <summary>Lays the text out in the monospace font.</summary>
    public bool Monospace { get; set; }

    /// <summary>An icon at the leading edge.</summary>
    public Icon LeadingIcon { get; set; }

    /// <summary>Colours for a surface that owns a different editor chrome without changing text semantics.</summary>
    public ColorElement? BorderColorOverride { get; set; }
    public ColorElement? BackgroundOverride { get; set; }
    public ColorElement? ForegroundOverride { get; set; }
    public ColorElement? PlaceholderOverride { get; set; }
    public ColorElement? SelectionOverride { get; set; }
    public ColorElement? CaretOverride { get; set; }
    public ColorElement? FocusBorderOverride { get; set; }
    public CornerRadius? RadiusOverride { get; set; }
    public Thickness? InsetOverride {
        get => _insetOverride;
        set {
            if (_insetOverride != value) {
                _insetOverride = value;
                DropLayout();
                InvalidateMeasure();
            }
        }
    }
    public float? FontSizeOverride {
        get => _fontSizeOverride;
        set {
            if (_fontSizeOverride != value) {
                _fontSizeOverride = value;
                DropLayout();
                InvalidateMeasure();
            }
        }
    }
    public float? BorderWidthOverride { get; set; }

    /// <summary>Raised from <see cref="Update"/> when the caret or selection has
    /// actually moved.</summary>
    public event Action<TextRange>? CaretChanged;

    /// <summary>
    /// The caret and anchor last reported to listeners. They start at -1, so the first Update with
    /// a subscriber always reports.
    /// </summary>
    private int _reportedCaret = -1, _reportedAnchor = -1;

    /// <summary>
    /// Without a subscriber it still records the current position, so a listener added later is not
    /// told about older moves. Because it runs from Update, several moves within one frame produce
    /// at most one event.
    /// </summary>
    private void RaiseCaretChangedIfMoved() {
        if (CaretChanged is null) {
            _reportedCaret = _caret.SourceIndex;
            _reportedAnchor = _anchor;
            return;
        }
        if (_reportedCaret == _caret.SourceIndex && _reportedAnchor == _anchor) {
            return;
        }
        _reportedCaret = _caret.SourceIndex;
        _reportedAnchor = _anchor;
        CaretChanged(Selection);
    }
    public event Action<string>? TextChanged;
    public event Action<string>? Submitted;
    public event Action<string>? EditingFinished;
    public Func<string, bool>? Validator { get; set; }
    #endregion

    #region Selection

    /// <summary>Caret as a source index.</summary>
    public int CaretIndex => _caret.SourceIndex;
    /// <summary>
    /// Built as (anchor, caret), so it keeps the direction of the selection; SelectedText, Insert
    /// and the deletes read its Start, End and Length for the ordered bounds.
    /// </summary>
    public TextRange Selection => new(_anchor, _caret.SourceIndex);

    public string SelectedText {
        get {
            var s = Selection;
            return s.IsEmpty ? "" : _text.Substring(s.Start, s.Length);
        }
    }

    /// <summary>
    /// The anchor goes to 0 and the caret to the end, so keyboard extension continues from the end.
    /// </summary>
    public void SelectAll() {
        _anchor = 0;
        _caret = new CaretPosition(_text.Length);
        RestartBlink();
        NotifySelectionChanged();
        InvalidateVisual();
    }
    /// <summary>
    /// A negative length gives a backward selection. For example, start 5 and length -3 give anchor
    /// 5 and caret 2. Both ends are clamped to the text, so out-of-range input is trimmed rather
    /// than rejected.
    /// </summary>
    public void SelectRange(int start, int length) {
        _anchor = Math.Clamp(start, 0, _text.Length);
        _caret = new CaretPosition(Math.Clamp(start + length, 0, _text.Length));
        RestartBlink();
        NotifySelectionChanged();
        InvalidateVisual();
    }
    /// <summary>
    /// Collapses the selection at the clamped index.
    /// </summary>
    public void SetCaret(int index) {
        _caret = new CaretPosition(Math.Clamp(index, 0, _text.Length));
        _anchor = _caret.SourceIndex;
        RestartBlink();
        NotifySelectionChanged();
        InvalidateVisual();
    }

    #endregion

    #region Cursor, accessibility and IME presentation

    public override bool IsInteractive => true;
    public override bool IsFocusable => true;
    /// <summary>
    /// Keyboard input is claimed only while focused, so unfocused fields never block shortcuts.
    /// </summary>
    public override bool ConsumesKeyboard => IsFocused;
    /// <summary>
    /// Leaves room for the focus ring, which is drawn around the bounds.
    /// </summary>
    public override float VisualOverflow => Metrics.FocusWidth + 4f;

    /// <summary>
    /// Returns null while read-only or disabled, so no input method attaches then. The client is
    /// created once and reused, which keeps event subscriptions made by the platform alive.
    /// </summary>
    public override ITextInputMethodClient? InputMethodClient =>
        IsReadOnly || !IsEffectivelyEnabled ? null : _client ??= new TextBoxInputMethodClient(this);

    /// <summary>The provider-owned composition draft. It is rendered but not part of text.</summary>
    public string CompositionText => _composition;
    public bool IsComposing => _composition.Length > 0;
    public int CompositionCaretOffset => _compositionCaret;

    /// <summary>
    /// Caret bounds in the field's coordinates: the caret's column, spanning the
    /// field's full height.
    /// </summary>
    public RectF CaretRectangle {
        // With an empty content area it falls back to a one-pixel column at the left edge.
        // Otherwise it uses DisplayCaret, so during composition it follows the draft's own caret.
        // Only the x position comes from the layout; the height always spans the whole field.
        get {
            var content = Bounds.Deflate(Inset);
            if (content.IsEmpty || Bounds.IsEmpty) {
                return RectF.FromXYWH(Bounds.Left, Bounds.Top, 1f, MathF.Max(1f, Bounds.Height));
            }
            var layout = EnsureLayout(content.Width);
            var origin = TextOrigin(content, layout, ResolveFont());
            return RectF.FromXYWH(
                MathF.Round(layout.GetCaretInfo(DisplayCaret).CaretRectangle.Offset(origin.X, origin.Y).Left),
                Bounds.Top, 1f, MathF.Max(1f, Bounds.Height));
        }
    }

    /// <summary>
    /// Exposes the field to the platform input method. Surrounding text and selection are hidden
    /// while a mask is set, so the engine never sees the real characters of a password.
    /// </summary>
    private sealed class TextBoxInputMethodClient(TextBox field) : ITextInputMethodClient {
        public bool SupportsPreedit => true;
        public bool SupportsSurroundingText => @field.PasswordChar == default;
        public string SurroundingText => SupportsSurroundingText ? @field.Text : string.Empty;

        public TextRange Selection {
            get => SupportsSurroundingText ? @field.Selection : TextRange.Empty(0);
            // The engine's anchor and active ends become a signed length. For example, Anchor 8
            // and Active 3 call SelectRange(8, -5), which gives anchor 8 and caret 3.
            set => @field.SelectRange(value.Anchor, value.Active - value.Anchor);
        }

        /// <summary>
        /// The field's caret column converted to surface coordinates, which is where candidate
        /// windows are placed.
        /// </summary>
        public RectF CursorRectangle => @field.RectToSurface(@field.CaretRectangle);
        public void SetPreeditText(string? preeditText, int? cursorPosition = null) =>
            field.SetPreeditText(preeditText, cursorPosition);

        public event Action? CursorRectangleChanged;
        public event Action? SurroundingTextChanged;
        public event Action? SelectionChanged;
        public event Action? ResetRequested;

        /// <summary>
        /// These are internal so the field's Notify helpers can raise the events; the events have
        /// no other source.
        /// </summary>
        internal void RaiseCursorRectangleChanged() => CursorRectangleChanged?.Invoke();
        internal void RaiseSurroundingTextChanged() => SurroundingTextChanged?.Invoke();
        internal void RaiseSelectionChanged() => SelectionChanged?.Invoke();
        internal void RaiseResetRequested() => ResetRequested?.Invoke();
    }
    #endregion

    /// <summary>
    /// An explicit size override wins and still respects Monospace. Otherwise Monospace uses the
    /// code scale, Small uses the caption scale, and every other size uses body text.
    /// </summary>
    private Font ResolveFont() {
        if (_fontSizeOverride is { } pixels) { return Fonts.Get(pixels, FontWeight.Normal, Monospace ? FontRole.Monospace : FontRole.Ui); }
        if (Monospace) { return Fonts.Get(Fonts.SizeFor(TextScale.Code), FontWeight.Normal, FontRole.Monospace); }
        var scale = _size == ControlSize.Small ? TextScale.Caption : TextScale.Body;
        return Fonts.Get(scale, FontWeight.Normal);
    }

    private float FieldHeight => _size switch {
        ControlSize.Small => Metrics.ControlHeightSmall,
        ControlSize.Large => Metrics.ControlHeightLarge,
        _ => Metrics.ControlHeight,
    };

    /// <summary>
    /// An override replaces the whole inset. Otherwise the sides get 8 pixels for Small and 10 for
    /// other sizes, the left side gets 22 more for an icon, and only a text area gets 8 pixels top
    /// and bottom. For example, Normal with an icon gives left 32, right 10 and no vertical inset.
    /// </summary>
    private Thickness Inset {
        get {
            if (_insetOverride is { } inset) { return inset; }
            var x = _size == ControlSize.Small ? 8f : 10f;
            var vertical = LaysOutAsTextArea ? 8f : 0f;
            return new(x + (LeadingIcon != default ? 22f : 0f), vertical, x, vertical);
        }
    }

    /// <summary>
    /// Clearing both fields guarantees the next EnsureLayout rebuilds whatever the width.
    /// </summary>
    private void DropLayout() {
        _layout = null;
        _layoutWidth = -1f;
    }

    /// <summary>
    /// The text as displayed: when masked, each char becomes <see cref="_passwordChar"/>.
    /// This is display-only; copy, selection offsets and the host's
    /// value all keep the real text, which is the point of a mask.
    /// </summary>
    private string BodyText => _passwordChar == default ? _text :
        new string(_passwordChar, _text.Length);

    // The mask is computed from the FULL value; the composition slots in at the
    // caret rather than replacing everything after it, and the synthetic text is
    // what is laid out while this draft is active.
    private int CompositionStart => Math.Clamp(_caret.SourceIndex, 0, _text.Length);

    /// <summary>The laid-out text: the body with the live IME composition inserted.</summary>
    public string DisplayText {
        // For example, body "abcd", caret 2 and draft "xy" give "abxycd"; without a draft the body
        // is returned as is.
        get {
            var body = BodyText;
            if (_composition.Length == 0) { return body; }
            var start = CompositionStart;
            return string.Concat(body.AsSpan(0, start), _composition.AsSpan(), body.AsSpan(start));
        }
    }

    /// <summary>The caret as an index within <see cref="DisplayText"/>.</summary>
    private CaretPosition DisplayCaret => _composition.Length == 0
        ? _caret
        : new CaretPosition(CompositionStart + Math.Clamp(_compositionCaret, 0, _composition.Length));

    /// <summary>
    /// Lays <see cref="DisplayText"/> out, which is the same as laying out the real text for
    /// the overwhelmingly common case of no composition. The live draft is split into its own
    /// span so it can be underlined: that is how a platform shows an IME that has not
    /// committed yet, and without it the draft is indistinguishable from typed text.
    /// </summary>
    private TextLayoutResult EnsureLayout(float width) {
        // The cache hits when the width is within half a pixel and the font generation is
        // unchanged; text, mask, draft and size changes must all call DropLayout themselves.
        // Without wrapping the width is infinite, so lines break only at newlines. The one-pixel
        // floor keeps a collapsed field from asking for a width of zero.
        var fontGeneration = Fonts.Generation;
        if (_layout is not null && MathF.Abs(_layoutWidth - width) < 0.5f && _fontGeneration == fontGeneration) {
            return _layout;
        }
        var font = ResolveFont();
        var wrap = LaysOutAsTextArea && WrapText;
        var baseStyle = new TextStyle {
            Typeface = font.Typeface,
            FontFamilies = [font.Typeface.FamilyName],
            FontSize = font.Size,
            Color = ForegroundOverride ?? Palette.Text,
            LineHeightMultiplier = LaysOutAsTextArea ? Fonts.Typography.LineSpacing : 1f,
        };
        var block = new TextBlock {
            DefaultStyle = baseStyle,
            MaxWidth = wrap ? MathF.Max(1f, width) : float.PositiveInfinity,
            Wrapping = wrap ? TextWrapping.Word : TextWrapping.None,
        };
        // Without a draft the text is one run in the default style.
        if (_composition.Length == 0) {
            block.Append(DisplayText);
        } else {
            var display = DisplayText;
            var start = CompositionStart;
            var underlined = baseStyle.Clone();
            underlined.Decoration = TextDecoration.Underline;
            underlined.DecorationColor = baseStyle.Color;
            // Only non-empty pieces are appended around the underlined draft, so a draft at either
            // end produces just two runs.
            if (start > 0) { block.Append(display[..start], baseStyle); }
            block.Append(_composition, underlined);
            var after = start + _composition.Length;
            if (after < display.Length) { block.Append(display[after..], baseStyle); }
        }
        _layout = block.Layout();
        _layoutWidth = width;
        _fontGeneration = fontGeneration;
        return _layout;
    }
    /// <summary>
    /// A single line always reports 120 by the field height. A text area reports 160 wide, with a
    /// height of the line height times VisibleLines, rounded up, plus the vertical inset and 4. For
    /// example, line height 20, spacing 1.2 and 4 lines give 96 + 16 + 4 = 116.
    /// </summary>
    protected override SizeF MeasureCore(SizeF available) {
        var font = ResolveFont();
        var inset = Inset;
        if (!LaysOutAsTextArea) {
            // A single line: it sits at a fixed height.
            return new SizeF(120f, FieldHeight);
        }
        var lineHeight = font.Metrics.LineHeight * Fonts.Typography.LineSpacing;
        return new(160f,
            MathF.Ceiling(lineHeight * _visibleLines) + inset.Vertical + 4f);
    }
    /// <summary>
    /// A new width invalidates the cached wrapping, and the caret's place on screen moves, so the
    /// input method is told.
    /// </summary>
    protected override void OnBoundsChanged() {
        DropLayout();
        NotifyCursorRectangleChanged();
    }
    /// <summary>
    /// A disabled field uses the disabled surface whatever the overrides say; otherwise the
    /// background override wins over the muted read-only surface. The border override wins in every
    /// state, and focus draws the border 0.6 pixels thicker.
    /// </summary>
    protected override void DrawCore(ShadowPainter painter) {
        var colours = painter.Colors;
        var tokens = painter.Metrics;
        var enabled = IsEffectivelyEnabled;
        var radius = RadiusOverride ?? new CornerRadius(tokens.Radius);
        var surface = enabled ? (BackgroundOverride ?? (IsReadOnly ? colours.SurfaceMuted : colours.Surface)) : colours.Disabled;
        var border = BorderColorOverride ?? (enabled
            ? (IsFocused ? FocusBorderOverride ?? colours.Primary :
               Colors.Lerp(colours.Border, colours.BorderStrong, HoverAmount))
            : colours.Border);
        var stroke = BorderWidthOverride ?? tokens.BorderWidth;
        painter.FillRoundRect(Bounds, radius, surface);
        painter.StrokeRoundRect(Bounds, radius, border, IsFocused ? stroke + 0.6f : stroke);

        var inset = Inset;
        // The icon is 16 pixels square and centred vertically, placed inside the extra 22 pixels
        // of left inset.
        if (LeadingIcon != default) {
            var rect = RectF.FromXYWH(Bounds.Left + (_size == ControlSize.Small ? 6f : 8f),
                Bounds.MidY - 8f, 16f, 16f);
            painter.DrawIcon(LeadingIcon, rect, enabled ? colours.TextMuted : colours.DisabledText);
        }

        var content = Bounds.Deflate(inset);
        // Nothing but the frame is drawn when the inset leaves no content area.
        if (content.IsEmpty) {
            return;
        }
        var font = ResolveFont();
        var layout = EnsureLayout(content.Width);

        var hasComposition = _composition.Length > 0;
        var placeholder = PlaceholderText;
        // The placeholder shows only while the text is empty and the field is unfocused. It
        // returns before the clip is pushed, so no caret or selection is drawn in that state.
        if (_text.Length == 0 && placeholder.Length > 0 && !IsFocused) {
            painter.DrawText(placeholder, content, font, PlaceholderOverride ?? colours.TextFaint, HorizontalAlignment.Left,
                LaysOutAsTextArea ? VerticalAlignment.Top : VerticalTextAlignment);
            if (IsFocused && ShowFocusRing) {
                painter.DrawFocusRing(Bounds, radius);
            }
            return;
        }

        // The clip keeps scrolled text inside the border; it is popped below on the only path that
        // pushes it.
        painter.PushClip(content);
        var origin = TextOrigin(content, layout, font);

        var selection = Selection;
        // An empty selection is passed as null, so no highlight rectangle is drawn.
        var options = new TextRenderOptions {
            ForcedColor = enabled ? (ForegroundOverride ?? colours.Text) : colours.DisabledText,
            Selection = selection.IsEmpty ? null : selection,
            SelectionColor = SelectionOverride ?? colours.Selection,
            SelectedTextColor = null,
        };
        painter.DrawTextLayout(layout, origin.X, origin.Y, options);

        // During composition the caret stays visible regardless of the blink phase. It is 1.5
        // pixels wide with its x rounded, so it stays sharp.
        if (IsFocused && enabled && !IsReadOnly && (_caretShown || hasComposition)) {
            var caret = layout.GetCaretInfo(DisplayCaret).CaretRectangle.Offset(origin.X, origin.Y);
            painter.FillRect(RectF.FromXYWH(MathF.Round(caret.Left), caret.Top, 1.5f, caret.Height),
                CaretOverride ?? ForegroundOverride ?? colours.Text);
        }

        painter.PopClip();
        if (IsFocused && ShowFocusRing) {
            painter.DrawFocusRing(Bounds, radius);
        }
    }

    /// <summary>
    /// A period of zero or less, or disabled motion, keeps the caret always visible. Otherwise it
    /// shows for the first 55% of each period after RestartBlink; for example, a 1-second period
    /// shows it for 0.55 s and hides it for 0.45 s.
    /// </summary>
    private bool CaretVisibleNow() {
        var period = Theme.Motion.CaretPeriodSeconds;
        if (period <= 0f || !Theme.Motion.Enabled) {
            return true;
        }
        var time = App?.Input.Time ?? 0d;
        return (time - _caretBlinkAt) % period < period * 0.55;
    }

    /// <summary>
    /// Text origin. Text that does not scroll follows <see cref="VerticalTextAlignment"/>;
    /// scrolling text starts at the top less the scroll offset.
    /// The result is rounded because a sub-pixel baseline blurs a glyph run.
    /// </summary>
    private Vector2 TextOrigin(RectF content, TextLayoutResult layout, Font font) {
        // A single non-scrolling line follows VerticalTextAlignment. For example, 30 pixels of
        // content and an 18-pixel layout placed in the middle start 6 pixels down. Scrolling text
        // starts at the top, shifted up by _scrollY.
        var x = content.Left - _scrollX;
        var y = !ScrollsVertically(layout)
            ? VerticalTextAlignment switch {
                VerticalAlignment.Top => content.Top,
                VerticalAlignment.Bottom => content.Bottom - layout.Height,
                _ => content.Top + MathF.Round((content.Height - layout.Height) * 0.5f),
            }
            : content.Top - _scrollY;
        return new(MathF.Round(x), MathF.Round(y));
    }
    #region Input

    private bool _selecting;
    /// <summary>
    /// Resets the blink phase so the caret is visible at once after any caret action.
    /// </summary>
    private void RestartBlink() => _caretBlinkAt = App?.Input.Time ?? 0;

    /// <summary>
    /// Caret visibility is recomputed every frame, but a repaint is requested only when it flips.
    /// The return stays true while an editable focused field has motion enabled, so the host keeps
    /// calling Update for the blink.
    /// </summary>
    public override bool Update(float deltaSeconds) {
        var changed = base.Update(deltaSeconds);
        var shown = IsFocused && IsEffectivelyEnabled && !IsReadOnly && CaretVisibleNow();
        if (shown != _caretShown) {
            _caretShown = shown;
            InvalidateVisual();
        }
        RaiseCaretChangedIfMoved();
        return changed || (IsFocused && IsEffectivelyEnabled && !IsReadOnly && Theme.Motion.Enabled);
    }

    /// <summary>
    /// Only the left button acts. The draft is dropped first so the hit test runs against committed
    /// text. Three or more clicks select the hit line, two select the hit word and start a word
    /// drag, and one places the caret. With Shift held the anchor stays where it was, which extends
    /// the selection.
    /// </summary>
    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context) {
        if (button != PointerButton.Left) {
            return;
        }
        AbandonComposition();
        var content = Bounds.Deflate(Inset);
        var layout = EnsureLayout(content.Width);
        var origin = TextOrigin(content, layout, ResolveFont());
        var hit = layout.HitTest(point - origin);
        var clicks = context.Input.ClickCount;
        if (clicks >= 3) {
            // The triple-click line selection ends the drag, so moving the pointer afterwards
            // leaves it intact.
            SelectLineAt(hit.ClosestPosition.SourceIndex, layout);
            _selecting = false;
        } else if (clicks == 2) {
            var (start, end) = WordAt(hit.ClosestPosition.SourceIndex, layout);
            _selectWordAnchorStart = start;
            _selectWordAnchorEnd = end;
            _anchor = start;
            _caret = new CaretPosition(end);
            _selecting = true;
            RestartBlink();
            NotifySelectionChanged();
            InvalidateVisual();
        } else {
            _selectWordAnchorStart = _selectWordAnchorEnd = -1;
            _caret = hit.ClosestPosition;
            if (!context.Input.Shift) {
                _anchor = _caret.SourceIndex;
            }
            _selecting = true;
            RestartBlink();
            EnsureCaretVisible();
            NotifySelectionChanged();
            InvalidateVisual();
        }
    }
    /// <summary>
    /// Runs only during a drag. In a word drag the double-clicked word stays selected. For example,
    /// with "bar" at 4 to 7 in "foo bar baz", dragging into "foo" gives anchor 7 and caret 0, and
    /// dragging into "baz" gives anchor 4 and caret 11.
    /// </summary>
    public override void OnPointerMove(Vector2 point, ShadowContext context) {
        if (_selecting) {
            var content = Bounds.Deflate(Inset);
            var layout = EnsureLayout(content.Width);
            var origin = TextOrigin(content, layout, ResolveFont());
            var hit = layout.HitTest(point - origin);
            if (_selectWordAnchorStart >= 0) {
                // Extend a double-click selection word by word.
                var (start, end) = WordAt(hit.ClosestPosition.SourceIndex, layout);
                if (start < _selectWordAnchorStart) {
                    // Dragging backward: the active end is the first word's start.
                    _anchor = _selectWordAnchorEnd;
                    _caret = new CaretPosition(start);
                } else {
                    _anchor = _selectWordAnchorStart;
                    _caret = new CaretPosition(end);
                }
            } else {
                _caret = hit.ClosestPosition;
            }
            // Dragging past an edge scrolls by the overshoot, damped in ScrollHorizontallyBy.
            // EnsureCaretVisible below then caps the offset against the layout width.
            if (point.X < content.Left) {
                ScrollHorizontallyBy(point.X - content.Left);
            } else if (point.X > content.Right) {
                ScrollHorizontallyBy(point.X - content.Right);
            }
            // Vertical autoscroll during a drag happens only when Enter inserts newlines.
            if (_multiline) {
                if (point.Y < content.Top) {
                    ScrollVerticallyBy(point.Y - content.Top);
                } else if (point.Y > content.Bottom) {
                    ScrollVerticallyBy(point.Y - content.Bottom);
                }
            }
            RestartBlink();
            EnsureCaretVisible();
            NotifySelectionChanged();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Ends both the drag and word-drag mode, whether or not the pointer was released inside the
    /// field.
    /// </summary>
    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context) {
        _selecting = false;
        _selectWordAnchorStart = _selectWordAnchorEnd = -1;
    }

    /// <summary>
    /// Returns false, leaving the wheel to an enclosing scroller, unless a multiline field is
    /// focused or hovered and its content taller than the view. One wheel unit moves
    /// -delta*40*0.35, which is 14 pixels, and positive delta scrolls toward the top.
    /// </summary>
    public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context) {
        if (!_multiline || (!IsFocused && !IsHovered)) {
            return false;
        }
        var content = Bounds.Deflate(Inset);
        var layout = EnsureLayout(content.Width);
        if (!ScrollsVertically(layout) || layout.Height <= content.Height) {
            return false;
        }
        ScrollVerticallyBy(-delta * 40f);
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Losing focus ends any drag, discards the draft with a reset request, and raises
    /// EditingFinished even when nothing changed.
    /// </summary>
    public override void OnFocusChanged(bool focused) {
        base.OnFocusChanged(focused);
        if (focused) {
            RestartBlink();
            return;
        }
        _selecting = false;
        AbandonComposition();
        EditingFinished?.Invoke(_text);
    }

    /// <summary>
    /// Carries caret, scroll, draft and history over from the widget this one replaces. Caret and
    /// anchor are clamped because this instance's text may be shorter. The old history is appended
    /// after any steps already recorded here.
    /// </summary>
    protected internal override void AdoptStateFrom(Widget previous) {
        base.AdoptStateFrom(previous);
        if (previous is TextBox old) {
            _caret = new CaretPosition(Math.Clamp(old._caret.SourceIndex, 0, _text.Length), old._caret.AtTrailingEdge);
            _anchor = Math.Clamp(old._anchor, 0, _text.Length);
            _scrollX = old._scrollX;
            _scrollY = old._scrollY;
            _composition = old._composition;
            _compositionCaret = old._compositionCaret;
            _undo.AddRange(old._undo);
            _redo.AddRange(old._redo);
        }
    }
    #endregion

    #region Keyboard, editing and history

    /// <summary>
    /// The word modifier is Control, or Alt on platforms that use a Command key. Home and End with
    /// Command jump to the document ends. Handled keys fall through to Consume below, while Escape
    /// and unmatched keys return without consuming.
    /// </summary>
    public override void OnKeyDown(KeyStroke key, ShadowContext context) {
        if (!IsEffectivelyEnabled) {
            return;
        }
        // While a draft is active the key event belongs to the engine composing it,
        // not to us: the Backspace that removes a Japanese syllable must not also
        // delete a character of the committed text behind it.
        if (IsComposing) {
            return;
        }
        var extend = key.Shift;
        var word = key.Control || (Platform.UsesCommandKey && key.Alt);
        switch (key.Key) {
            case ShadowKey.Left: Move(forward: false, word ? NavigationGranularity.Word : NavigationGranularity.Character, extend); break;
            case ShadowKey.Right: Move(forward: true, word ? NavigationGranularity.Word : NavigationGranularity.Character, extend); break;
            case ShadowKey.Up when _multiline: Move(forward: false, NavigationGranularity.Line, extend); break;
            case ShadowKey.Down when _multiline: Move(forward: true, NavigationGranularity.Line, extend); break;
            case ShadowKey.Home: Move(forward: false, key.Command ? NavigationGranularity.Document : NavigationGranularity.LineBoundary, extend); break;
            case ShadowKey.End: Move(forward: true, key.Command ? NavigationGranularity.Document : NavigationGranularity.LineBoundary, extend); break;
            case ShadowKey.Backspace: DeleteBack(word); break;
            case ShadowKey.Delete: DeleteForward(word); break;
            case ShadowKey.Enter:
                // In a single-line field Enter only raises Submitted and never edits; a read-only
                // text area reaches Insert, which refuses the newline.
                if (_multiline) { Insert("\n"); }
                else { Submitted?.Invoke(_text); }
                break;
            case ShadowKey.Escape: return; // a container above this owns Escape; leave the key unconsumed
            case ShadowKey.A when key.Command: SelectAll(); break;
            case ShadowKey.C when key.Command: Copy(context); break;
            case ShadowKey.X when key.Command: Cut(context); break;
            case ShadowKey.V when key.Command: Paste(context); break;
            // When undo is not owned these cases do not match, so Z and Y reach the default case
            // and stay unconsumed for the outer command system.
            case ShadowKey.Z when key.Command && !extend && _ownsUndo: Undo(); break;
            case ShadowKey.Z when key.Command && extend && _ownsUndo: Redo(); break;
            case ShadowKey.Y when key.Command && _ownsUndo: Redo(); break;
            default:
                return;
        }
        // Consuming stops other handlers from acting on the same key, and restarting the blink
        // shows the caret after the action.
        context.Input.Consume(key.Key);
        RestartBlink();
    }

    /// <summary>
    /// Text arriving here is the engine's commit or plain typing. The draft is cleared without a
    /// reset request because the engine itself ended it, and the text is then inserted at the
    /// caret.
    /// </summary>
    public override void OnTextInput(string text, ShadowContext context) {
        if (!IsEffectivelyEnabled || IsReadOnly || text.Length == 0) {
            return;
        }
        EndComposition();
        Insert(text);
    }

    /// <summary>
    /// Plain Left or Right on a selection collapses it to the edge in that direction without moving
    /// further. For example, selection 2 to 6 with Right leaves caret and anchor at 6. The layout
    /// is safe to navigate here, because OnKeyDown returns while a draft exists, so display and
    /// source indices match.
    /// </summary>
    private void Move(bool forward, NavigationGranularity granularity, bool extend) {
        var layout = EnsureLayout(Bounds.Deflate(Inset).Width);
        if (!extend && !Selection.IsEmpty && granularity == NavigationGranularity.Character) {
            var edge = forward ? Selection.End : Selection.Start;
            _caret = new CaretPosition(edge);
            _anchor = edge;
            EnsureCaretVisible();
            NotifySelectionChanged();
            InvalidateVisual();
            return;
        }
        _caret = layout.Navigate(_caret, forward, granularity);
        if (!extend) {
            _anchor = _caret.SourceIndex;
        }
        EnsureCaretVisible();
        NotifySelectionChanged();
        InvalidateVisual();
    }

    /// <summary>
    /// What will actually be inserted for a given bit of typed text, after whatever the
    /// widget does to the raw input. The base class leaves it alone; a widget that edits
    /// what the user types overrides this.
    /// </summary>
    protected virtual string OnInserting(string insertion) => insertion;

    /// <summary>
    /// A single-line field turns every line break into a space, so pasting "a\r\nb" gives "a b". A
    /// multiline field normalises to "\n", so "a\rb" becomes "a\nb". A null from OnInserting counts
    /// as empty, and nothing is inserted.
    /// </summary>
    private void Insert(string insertion) {
        if (IsReadOnly) {
            return;
        }
        // Field strings are newline-hostile unless multiline; newline paste collapses to a space.
        var clean = _multiline ? insertion.Replace("\r\n", "\n").Replace('\r', '\n') :
            insertion.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        clean = OnInserting(clean) ?? "";
        if (clean.Length == 0) {
            return;
        }
        var selection = Selection;
        var next = new StringBuilder(_text.Length + clean.Length);
        next.Append(_text, 0, selection.Start);
        next.Append(clean);
        next.Append(_text, selection.End, _text.Length - selection.End);
        var result = next.ToString();
        // The room is the limit minus the text that survives the replacement. For example, a limit
        // of 10, a text of 8 and a selection of 2 leave room for 4, so pasting "abcdef" inserts
        // "abcd". With no room the edit is dropped.
        if (MaximumLength > 0 && result.Length > MaximumLength) {
            var room = MaximumLength - (_text.Length - selection.Length);
            if (room <= 0) {
                return;
            }
            clean = clean[..Math.Min(room, clean.Length)];
            result = _text[..selection.Start] + clean + _text[selection.End..];
        }
        // The validator sees the final string. A rejection leaves text, caret and history
        // untouched.
        if (Validator is { } validated && !validated(result)) {
            return;
        }
        PushUndo(UndoKind.Typing);
        var caret = selection.Start + clean.Length;
        SetTextInternal(result, caret, caret);
    }

    /// <summary>
    /// With no selection it removes back to the previous character or word boundary given by the
    /// layout; at index 0 it does nothing. Every successful deletion merges with recent deletions
    /// into one undo step.
    /// </summary>
    private void DeleteBack(bool wholeWord) {
        if (IsReadOnly) {
            return;
        }
        var selection = Selection;
        if (selection.IsEmpty) {
            if (selection.Start == 0) {
                return;
            }
            var layout = EnsureLayout(Bounds.Deflate(Inset).Width);
            var previous = layout.Navigate(_caret, forward: false,
                wholeWord ? NavigationGranularity.Word : NavigationGranularity.Character);
            selection = new(previous.SourceIndex, selection.Start);
            if (selection.IsEmpty) {
                return;
            }
        }
        var next = _text[..selection.Start] + _text[selection.End..];
        if (Validator is { } validate && !validate(next)) {
            return;
        }
        PushUndo(UndoKind.Deleting);
        SetTextInternal(next, selection.Start, selection.Start);
    }

    /// <summary>
    /// Mirrors DeleteBack forward: at the end of the text nothing happens, otherwise the range runs
    /// to the next boundary, and the caret stays at the start of the removed range.
    /// </summary>
    private void DeleteForward(bool wholeWord) {
        if (IsReadOnly) {
            return;
        }
        var selection = Selection;
        if (selection.IsEmpty) {
            if (selection.End >= _text.Length) {
                return;
            }
            var layout = EnsureLayout(Bounds.Deflate(Inset).Width);
            var end = layout.Navigate(_caret, forward: true,
                wholeWord ? NavigationGranularity.Word : NavigationGranularity.Character);
            selection = new(selection.End, end.SourceIndex);
            if (selection.IsEmpty) {
                return;
            }
        }
        var next = _text[..selection.Start] + _text[selection.End..];
        if (Validator is { } validate && !validate(next)) {
            return;
        }
        PushUndo(UndoKind.Deleting);
        SetTextInternal(next, selection.Start, selection.Start);
    }

    /// <summary>
    /// An empty selection leaves the clipboard as it was.
    /// </summary>
    private void Copy(ShadowContext context) {
        if (_passwordChar != default) {
            return; // a mask is not copyable by accident
        }
        var text = SelectedText;
        if (text.Length > 0) {
            context.SetClipboardText(text);
        }
    }

    /// <summary>
    /// DeleteBack with a non-empty selection removes exactly that selection, so Cut needs no
    /// deletion code of its own.
    /// </summary>
    private void Cut(ShadowContext context) {
        if (IsReadOnly || _passwordChar != default) {
            return;
        }
        Copy(context);
        if (!Selection.IsEmpty) {
            DeleteBack(false);
        }
    }

    /// <summary>
    /// Pasted text goes through Insert, so newline folding, OnInserting, the length limit and the
    /// validator all apply as they do for typing.
    /// </summary>
    private void Paste(ShadowContext context) {
        if (IsReadOnly) {
            return;
        }
        var text = context.GetClipboardText();
        if (!string.IsNullOrEmpty(text)) {
            Insert(text);
        }
    }

    /// <summary>
    /// The common path for every edit. The layout is dropped before EnsureCaretVisible so scrolling
    /// measures the new text, and the input method hears of the change before TextChanged listeners
    /// run.
    /// </summary>
    private void SetTextInternal(string next, int caret, int anchor) {
        _text = next;
        _caret = new CaretPosition(Math.Clamp(caret, 0, next.Length));
        _anchor = Math.Clamp(anchor, 0, next.Length);
        DropLayout();
        RestartBlink();
        EnsureCaretVisible();
        NotifyTextChanged();
        TextChanged?.Invoke(next);
        if (LaysOutAsTextArea) {
            InvalidateMeasure();
        } else {
            InvalidateVisual();
        }
    }
    #endregion

    #region History

    /// <summary>
    /// Typing and deleting steps can merge with the step before them; Other steps never do.
    /// </summary>
    private enum UndoKind { Typing, Deleting, Other }

    /// <summary>
    /// The state before an edit, plus the input time it was last refreshed, which is used for
    /// merging.
    /// </summary>
    private sealed record UndoStep(string Text, int Caret, int Anchor, UndoKind Kind, double At);

    /// <summary>
    /// Records the state before an edit. A step of the same mergeable kind within one second of the
    /// last one only refreshes its time, so typing "abc" at 0.3-second gaps undoes in one step back
    /// to the text before "a". The history keeps at most 200 steps, dropping the oldest, and any
    /// new edit clears redo.
    /// </summary>
    private void PushUndo(UndoKind kind) {
        var now = App?.Input.Time ?? 0d;
        if (_undo.Count > 0) {
            var last = _undo[^1];
            // Coalesce consecutive edits of the same kind within a second into one step.
            if (last.Kind == kind && kind != UndoKind.Other && now - last.At < 1.0) {
                _undo[^1] = last with { At = now };
                _redo.Clear();
                return;
            }
        }
        _undo.Add(new UndoStep(_text, _caret.SourceIndex, _anchor, kind, now));
        if (_undo.Count > 200) {
            _undo.RemoveAt(0);
        }
        _redo.Clear();
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// The current state is pushed onto redo as Other before the snapshot is restored. The draft is
    /// abandoned first, because its caret would not match the restored text.
    /// </summary>
    public void Undo() {
        AbandonComposition();
        if (_undo.Count == 0) {
            return;
        }
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(new UndoStep(_text, _caret.SourceIndex, _anchor, UndoKind.Other, App?.Input.Time ?? 0));
        _text = step.Text;
        _caret = new CaretPosition(Math.Clamp(step.Caret, 0, _text.Length));
        _anchor = Math.Clamp(step.Anchor, 0, _text.Length);
        DropLayout();
        EnsureCaretVisible();
        NotifyTextChanged();
        TextChanged?.Invoke(_text);
        InvalidateMeasure();
    }

    /// <summary>
    /// The state pushed back onto undo is marked Other, so the next typing starts a fresh step
    /// instead of merging into the redone one.
    /// </summary>
    public void Redo() {
        AbandonComposition();
        if (_redo.Count == 0) {
            return;
        }
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(new UndoStep(_text, _caret.SourceIndex, _anchor, UndoKind.Other, App?.Input.Time ?? 0));
        _text = step.Text;
        _caret = new CaretPosition(Math.Clamp(step.Caret, 0, _text.Length));
        _anchor = Math.Clamp(step.Anchor, 0, _text.Length);
        DropLayout();
        EnsureCaretVisible();
        NotifyTextChanged();
        TextChanged?.Invoke(_text);
        InvalidateMeasure();
    }
    #endregion

    #region Scrolling and hit helpers

    /// <summary>
    /// Damps the overshoot to 35% per call and never goes below zero; EnsureCaretVisible applies
    /// the upper bound.
    /// </summary>
    private void ScrollHorizontallyBy(float delta) {
        _scrollX = MathF.Max(0f, _scrollX + delta * 0.35f);
    }

    /// <summary>
    /// Also true for a single-line layout that holds committed newlines, because its layout then
    /// has several lines.
    /// </summary>
    private bool ScrollsVertically(TextLayoutResult layout) =>
        LaysOutAsTextArea || layout.Lines.Count > 1;

    /// <summary>
    /// Clamps the offset to between 0 and the amount by which the layout is taller than the view,
    /// so short text never scrolls.
    /// </summary>
    private void ScrollVerticallyBy(float delta) {
        var content = Bounds.Deflate(Inset);
        var layout = EnsureLayout(content.Width);
        if (!ScrollsVertically(layout)) {
            _scrollY = 0f;
            return;
        }
        var range = MathF.Max(0f, layout.Height - content.Height);
        _scrollY = Math.Clamp(_scrollY + delta * 0.35f, 0f, range);
    }

    /// <summary>
    /// A caret left of the view is brought back 25% of the width in from the left edge. A caret
    /// past the right edge is placed 6 pixels inside it; for example, width 100 and caret x 250
    /// give a scroll of 156, with the caret drawn at 94. Vertically the offset moves only enough to
    /// show the caret's whole line.
    /// </summary>
    private void EnsureCaretVisible() {
        var content = Bounds.Deflate(Inset);
        if (content.IsEmpty) {
            return;
        }
        var layout = EnsureLayout(content.Width);
        var caret = layout.GetCaretInfo(DisplayCaret).CaretRectangle;
        if (caret.Left - _scrollX < 0f) {
            _scrollX = MathF.Max(0f, caret.Left - content.Width * 0.25f);
        } else if (caret.Left - _scrollX > content.Width - 2f) {
            _scrollX = caret.Left - content.Width + 6f;
        }
        var range = MathF.Max(layout.Width, caret.Right);
        _scrollX = MathF.Max(0f, MathF.Min(_scrollX, MathF.Max(0f, range - content.Width + 6f)));
        if (!ScrollsVertically(layout)) {
            _scrollY = 0f;
            return;
        }
        if (caret.Top - _scrollY < 0f) {
            _scrollY = caret.Top;
        } else if (caret.Top - _scrollY + caret.Height > content.Height) {
            _scrollY = caret.Bottom - content.Height;
        }
        _scrollY = Math.Clamp(_scrollY, 0f, MathF.Max(0f, layout.Height - content.Height));
    }

    /// <summary>The word containing <paramref name="index"/>, as its boundary interval.</summary>
    private static (int start, int end) WordAt(int index, TextLayoutResult layout) {
        var boundaries = layout.WordBoundaryIndices;
        if (boundaries.Count == 0) {
            return (index, index);
        }
        var start = 0;
        var end = layout.SourceText.Length;
        for (var i = 0; i < boundaries.Count; i++) {
            if (boundaries[i] <= index) {
                start = boundaries[i];
            }
            if (boundaries[i] > index) {
                end = boundaries[i];
                break;
            }
        }
        return (start, end);
    }

    /// <summary>
    /// Selects the line holding the index, with the end clamped to the text length. When the layout
    /// finds no line, the whole text is selected instead.
    /// </summary>
    private void SelectLineAt(int index, TextLayoutResult layout) {
        var line = layout.GetLineAt(index);
        if (line is null) {
            SelectAll();
            return;
        }
        _anchor = line.SourceStart;
        _caret = new CaretPosition(Math.Min(_text.Length, line.SourceStart + line.SourceLength));
        RestartBlink();
        InvalidateVisual();
    }

    #endregion

    #region Text input method

    /// <summary>
    /// The first non-empty draft deletes any selection as an undo step, so the draft replaces it.
    /// An identical draft and caret do nothing. An empty draft clears the composition, and since
    /// the draft is never part of _text only the layout, caret and input method need updating.
    /// </summary>
    private void SetPreeditText(string? preeditText, int? cursorPosition) {
        if (IsReadOnly || !IsEffectivelyEnabled) {
            return;
        }
        var next = preeditText ?? "";
        // A selection is replaced by the composition; its removal is recorded as
        // one ordinary history step.
        if (_composition.Length == 0 && next.Length > 0) {
            DeleteSelectionForComposition();
        }
        var caret = ClampCompositionCaret(next, cursorPosition);
        if (_composition == next && _compositionCaret == caret) {
            return;
        }
        _composition = next;
        _compositionCaret = caret;
        DropLayout();
        RestartBlink();
        EnsureCaretVisible();
        NotifyCursorRectangleChanged();
        InvalidateVisual();
    }

    /// <summary>
    /// A null, negative or too-large position puts the caret at the end of the draft. For "abc", 1
    /// stays 1 while 5 and null both give 3.
    /// </summary>
    private static int ClampCompositionCaret(string composition, int? cursorPosition) =>
        cursorPosition is >= 0 and var value && value <= composition.Length
            ? value
            : composition.Length;

    /// <summary>
    /// Removes the selection through SetTextInternal so the caret ends at its start, which is where
    /// CompositionStart inserts the draft.
    /// </summary>
    private void DeleteSelectionForComposition() {
        var selection = Selection;
        if (selection.IsEmpty) {
            return;
        }
        PushUndo(UndoKind.Deleting);
        SetTextInternal(_text[..selection.Start] + _text[selection.End..], selection.Start, selection.Start);
    }

    /// <summary>
    /// Clears the draft without telling the engine, for when the engine has already committed or
    /// dropped it itself. With no draft only the draft caret is reset.
    /// </summary>
    private void EndComposition() {
        if (_composition.Length == 0) {
            _compositionCaret = 0;
            return;
        }
        _composition = "";
        _compositionCaret = 0;
        DropLayout();
        NotifyCursorRectangleChanged();
        InvalidateVisual();
    }

    /// <summary>
    /// Also asks the engine to reset, so its own draft does not come back on the next preedit
    /// update.
    /// </summary>
    protected void AbandonComposition() {
        if (_composition.Length == 0) {
            return;
        }
        EndComposition();
        _client?.RaiseResetRequested();
    }

    /// <summary>
    /// An edit changes everything the engine may have cached: surrounding text, selection and caret
    /// position.
    /// </summary>
    private void NotifyTextChanged() {
        _client?.RaiseSurroundingTextChanged();
        _client?.RaiseSelectionChanged();
        _client?.RaiseCursorRectangleChanged();
    }
    /// <summary>
    /// A pure caret or selection move leaves the surrounding text unchanged, so only selection and
    /// caret position are raised.
    /// </summary>
    private void NotifySelectionChanged() {
        _client?.RaiseSelectionChanged();
        _client?.RaiseCursorRectangleChanged();
    }

    private void NotifyCursorRectangleChanged() => _client?.RaiseCursorRectangleChanged();
    #endregion
}
