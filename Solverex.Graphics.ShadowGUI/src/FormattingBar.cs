using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A live formatting bar in the spirit of Word's single-click formatting toolbar: a paragraph-style
/// dropdown, a font-family dropdown, a font-size box, bold / italic / underline / strikethrough toggles,
/// superscript / subscript, text and highlight colours, and alignment. Its toggle states track the
/// selection through <see cref="Show"/>.
/// </summary>
public sealed class FormattingBar : ToolBar
{
    /// <summary>
    /// The direct-formatting toggles, each naming the operation it drives.
    /// </summary>
    public enum TextToggle { Bold, Italic, Underline, Strikethrough, Superscript, Subscript }

    /// <summary>
    /// Which controls to show, so the bar suits its host: the document asks for its full set, a note
    /// and a cell for a sensible subset, and only a shape has an <see cref="VerticalAnchor">anchor</see>.
    /// </summary>
    [Flags]
    public enum Part
    {
        None = 0,
        ParagraphStyle = 1 << 0,
        FontFamily = 1 << 1,
        FontSize = 1 << 2,
        Weight = 1 << 3,
        Script = 1 << 4,
        Color = 1 << 5,
        Alignment = 1 << 6,
        Lists = 1 << 7,
        Indent = 1 << 8,
        ClearFormatting = 1 << 9,
        VerticalAnchor = 1 << 10,
        LineSpacing = 1 << 11,

        /// <summary>
        /// The spacing after each paragraph: paragraph-level spacing, distinct from
        /// <see cref="LineSpacing"/> which spaces the lines within one.
        /// </summary>
        ParagraphSpacing = 1 << 12,

        /// <summary>
        /// Spacing between the glyphs of selected text, applied to the run rather than to the paragraph.
        /// </summary>
        CharacterSpacing = 1 << 13,

        /// <summary>
        /// The document set leaves out the vertical anchor and all three spacing controls.
        /// </summary>
        Document = ParagraphStyle | FontFamily | FontSize | Weight | Script | Color | Alignment
                   | Lists | Indent | ClearFormatting,
        Note = FontFamily | FontSize | Weight | Color | Alignment,
        /// <summary>
        /// Same set as Note. The two are separate values, so changing one does not change the
        /// other.
        /// </summary>
        Cell = FontFamily | FontSize | Weight | Color | Alignment,

        /// <summary>
        /// A shape's bar: everything but the paragraph styles, since a shape's text is plain inside.
        /// </summary>
        Shape = FontFamily | FontSize | Weight | Script | Color | Alignment | Lists | Indent
                | ClearFormatting | VerticalAnchor | LineSpacing | ParagraphSpacing | CharacterSpacing,
    }

    /// <summary>
    /// The spacings between successive lines, as multiples of the line height. The label is what the
    /// control shows; the multiple is what it applies.
    /// </summary>
    public static IReadOnlyList<LineSpacingChoice> LineSpacings { get; } = new LineSpacingChoice[]
    {
        new(1f, "Single"),
        new(1.15f, "1.15"),
        new(1.5f, "1.5"),
        new(2f, "Double"),
    };

    /// <summary>A paragraph style: the id the consumer's <c>ParagraphStyleChosen</c> receives and the
    /// label the list shows.</summary>
    public readonly record struct StyleChoice(string Id, string Label)
    {
        /// <summary>
        /// A bare string becomes a choice whose id equals its label. This is how the default list
        /// below is written as plain labels.
        /// </summary>
        public static implicit operator StyleChoice(string label) => new(label, label);

        public override string ToString() => Label;
    }

    /// <summary>One spacing offered by <see cref="LineSpacings"/>.</summary>
    public readonly record struct LineSpacingChoice(float Multiple, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// True while the bar sets its own controls. Every handler checks it, so reflecting state in
    /// Show, restoring a selection, or keeping button groups exclusive never raises a Chosen or
    /// Changed event.
    /// </summary>
    private bool _showing;
    private Dropdown<StyleChoice>? _styles;
    private FontPickerField? _family;
    private FontSizeBox? _size;
    private ToggleButton? _bold, _italic, _underline, _strike, _superscript, _subscript;
    private ColorSplitButton? _color, _highlight;
    private ToggleButton? _left, _centre, _right, _justify;
    private ToggleButton? _top, _middle, _bottom;
    private ToggleButton? _bullets, _numbers;
    private Dropdown<LineSpacingChoice>? _lineSpacing;
    private NumberBox? _characterSpacing;

    private Part _parts = Part.Document;
    private IReadOnlyList<StyleChoice> _paragraphStyles =
    [
        "Default Paragraph Style", "Heading 1", "Heading 2",
        "Heading 3", "List Paragraph", "Quotations",
    ];

    /// <summary>Which controls to show; changing it rebuilds the bar.</summary>
    public Part Parts
    {
        get => _parts;
        set
        {
            // Assigning the same set again keeps the existing controls and their state.
            if (_parts == value) return;
            _parts = value;
            // The new controls start from their defaults, so Show has to be called again to
            // reflect the selection.
            Rebuild();
        }
    }

    /// <summary>
    /// The paragraph styles the first dropdown offers, in its order. A consumer supplies its OWN set.
    /// </summary>
    public IReadOnlyList<StyleChoice> ParagraphStyles
    {
        get => _paragraphStyles;
        set
        {
            // A null list is stored as an empty one, so readers of ParagraphStyles never see null.
            _paragraphStyles = value ?? (IReadOnlyList<StyleChoice>)Array.Empty<StyleChoice>();
            if (_styles is null) return;
            // The selection is remembered by id before the items are replaced. The bounds check
            // covers SelectedIndex being -1 when nothing is selected.
            var selected = (_styles.SelectedIndex >= 0 && _styles.SelectedIndex < _styles.Items.Count)
                ? _styles.Items[_styles.SelectedIndex].Id
                : null;
            // Replacing the items and reselecting would otherwise fire SelectedItemChanged and
            // report a style the user never chose.
            _showing = true;
            try
            {
                _styles.SetItems(_paragraphStyles);
                // The selection is restored only if the same id or label is still present;
                // otherwise the dropdown shows no selection.
                _styles.SelectedIndex = IndexOfStyle(selected);
            }
            finally { _showing = false; }
        }
    }

    /// <summary>The style's position in the list, by id and, failing that, by label; -1 when absent.</summary>
    private int IndexOfStyle(string? idOrLabel)
    {
        // A null or empty style name selects nothing rather than matching a blank entry.
        if (_styles is null || idOrLabel is null or "") return -1;
        // An id match wins; only if no id matches is the text tried as a label. For example,
        // "heading 1" finds the label "Heading 1".
        for (int i = 0; i < _styles.Items.Count; i++)
            if (string.Equals(_styles.Items[i].Id, idOrLabel, StringComparison.Ordinal)) return i;
        for (int i = 0; i < _styles.Items.Count; i++)
            if (string.Equals(_styles.Items[i].Label, idOrLabel, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    public event Action<string>? ParagraphStyleChosen;
    public event Action<string>? FontFamilyChosen;
    public event Action<float>? FontSizeChosen;
    public event Action<TextToggle, bool>? ToggleChanged;
    public event Action<ColorElement>? TextColorChosen;
    public event Action<ColorElement>? HighlightChosen;
    public event Action<ParagraphAlign>? AlignmentChosen;
    public event Action<TextListKind>? ListChosen;
    public event Action<TextBoxAnchor>? AnchorChosen;
    /// <summary>The spacing factor of a <see cref="LineSpacings"/> entry.</summary>
    public event Action<float>? LineSpacingChosen;

    /// <summary>The spacing-after delta, +1 increase and -1 decrease.</summary>
    public event Action<int>? ParagraphSpacingChanged;

    /// <summary>The character-spacing value in points, where 0 is normal.</summary>
    public event Action<float>? CharacterSpacingChosen;
    public event Action<int>? IndentChanged; // +1 / -1
    public event Action? FormattingCleared;

    /// <summary>
    /// Shows the selection's current formatting. Sets the controls WITHOUT raising their events, so
    /// reflecting state does not re-apply it. The colour buttons keep their last colour when the state
    /// reports none.
    /// </summary>
    public void Show(TextFormatState state)
    {
        // A null state, where the selection is mixed or unknown, shows the button unchecked, the
        // same as false.
        void Set(ToggleButton? button, bool? x) { if (button is not null) button.IsChecked = x == true; }
        _showing = true;
        try
        {
            if (_styles is not null) _styles.SelectedIndex = IndexOfStyle(state.ParagraphStyle);
            if (_family is not null) _family.Family = state.FontFamily ?? string.Empty;
            if (_size is not null) _size.Size = state.FontSize;
            Set(_bold, state.Bold);
            Set(_italic, state.Italic);
            Set(_underline, state.Underline);
            Set(_strike, state.Strikethrough);
            Set(_superscript, state.Superscript);
            Set(_subscript, state.Subscript);
            // A null colour leaves the button's previous colour, so the split button still applies
            // the last one used.
            if (_color is not null && state.Color is { } color) _color.Color = color;
            if (_highlight is not null && state.Highlight is { } highlight) _highlight.Color = highlight;
            // With no alignment in the state, all four buttons come out unchecked.
            Set(_left, state.Alignment == ParagraphAlign.Left);
            Set(_centre, state.Alignment == ParagraphAlign.Center);
            Set(_right, state.Alignment == ParagraphAlign.Right);
            Set(_justify, state.Alignment == ParagraphAlign.Justify);
            Set(_bullets, state.List == TextListKind.Bulleted);
            Set(_numbers, state.List == TextListKind.Numbered);
            Set(_top, state.Anchor == TextBoxAnchor.Top);
            Set(_middle, state.Anchor == TextBoxAnchor.Middle);
            Set(_bottom, state.Anchor == TextBoxAnchor.Bottom);
            // A missing spacing is passed as -1, which matches no entry, so the dropdown shows no
            // selection.
            if (_lineSpacing is not null) _lineSpacing.SelectedIndex = IndexOfSpacing(state.LineSpacing ?? -1);
            // A missing character spacing shows as 0, the normal spacing.
            if (_characterSpacing is not null) _characterSpacing.Value = state.CharacterSpacing ?? 0;
        }
        finally { _showing = false; }
    }

    public FormattingBar()
    {
        ShowBackground = true;
        AllowOverflow = true;
        // Rebuild runs after the toolbar flags are set, building the default Document set.
        Rebuild();
    }

    private void Rebuild()
    {
        // Every control field is cleared first, so Show and the handlers touch only controls that
        // belong to the current Parts.
        Items.Clear();
        _styles = null; _family = null; _size = null;
        _bold = _italic = _underline = _strike = _superscript = _subscript = null;
        _color = _highlight = null;
        _left = _centre = _right = _justify = null;
        _top = _middle = _bottom = null;
        _bullets = _numbers = null;
        _lineSpacing = null;
        _characterSpacing = null;

        if (_parts.HasFlag(Part.ParagraphStyle))
        {
            // The dropdown gets a copy of the current styles; later changes go through the
            // ParagraphStyles setter.
            _styles = new Dropdown<StyleChoice>(_paragraphStyles.ToArray()) { Width = 150, Tooltip = "Paragraph style", TextSelector = choice => choice.Label };
            _styles.SelectedItemChanged += item => { if (!_showing) ParagraphStyleChosen?.Invoke(item.Id); };
            Items.Add(_styles);
        }
        if (_parts.HasFlag(Part.FontFamily))
        {
            _family = new FontPickerField(string.Empty) { Width = 160, Tooltip = "Font name", AccessibleName = "Font name" };
            _family.FamilyCommitted += family => { if (!_showing) FontFamilyChosen?.Invoke(family); };
            Items.Add(_family);
        }
        if (_parts.HasFlag(Part.FontSize))
        {
            _size = new FontSizeBox(null);
            _size.SizeCommitted += size => { if (!_showing) FontSizeChosen?.Invoke(size); };
            Items.Add(_size);
        }
        if (_parts.HasFlag(Part.Weight))
        {
            AddSeparator();
            _bold = AddToggle(Icon.Bold, "Bold", TextToggle.Bold);
            _italic = AddToggle(Icon.Italic, "Italic", TextToggle.Italic);
            _underline = AddToggle(Icon.Underline, "Underline", TextToggle.Underline);
            _strike = AddToggle(Icon.Strikethrough, "Strikethrough", TextToggle.Strikethrough);
        }
        if (_parts.HasFlag(Part.Script))
        {
            _superscript = AddToggle(Icon.Superscript, "Superscript", TextToggle.Superscript);
            _subscript = AddToggle(Icon.Subscript, "Subscript", TextToggle.Subscript);
        }
        if (_parts.HasFlag(Part.Color))
        {
            AddSeparator();
            // Text colour starts as black until Show reports a colour.
            _color = new ColorSplitButton(Icon.TextColor, ColorElement.FromRgb(0, 0, 0), "Font colour");
            _color.ColorApplied += colour => { if (!_showing) TextColorChosen?.Invoke(colour); };
            Items.Add(_color);

            // Highlighting starts as yellow and also offers a "No highlighting" entry.
            _highlight = new ColorSplitButton(Icon.HighlightColor, ColorElement.FromRgb(255, 255, 0), "Highlighting")
            { AllowsNone = true, NoneText = "No highlighting" };
            _highlight.ColorApplied += colour => { if (!_showing) HighlightChosen?.Invoke(colour); };
            Items.Add(_highlight);
        }
        if (_parts.HasFlag(Part.Alignment))
        {
            AddSeparator();
            _left = AddAlign(Icon.AlignLeft, "Align left", ParagraphAlign.Left);
            _centre = AddAlign(Icon.AlignCenter, "Align centre", ParagraphAlign.Center);
            _right = AddAlign(Icon.AlignRight, "Align right", ParagraphAlign.Right);
            _justify = AddAlign(Icon.AlignJustify, "Justified", ParagraphAlign.Justify);
        }
        if (_parts.HasFlag(Part.CharacterSpacing))
        {
            // The value stays between -1000 and 1000 points and steps by a tenth of a point.
            _characterSpacing = new NumberBox(0) { Width = 86, Minimum = -1000, Maximum = 1000, Step = 0.1, Decimals = 1, Suffix = " pt", Tooltip = "Character spacing", AccessibleName = "Character spacing" };
            // The box's double value is narrowed to float for the event.
            _characterSpacing.ValueChanged += value => { if (!_showing) CharacterSpacingChosen?.Invoke((float)value); };
            Items.Add(_characterSpacing);
        }
        if (_parts.HasFlag(Part.VerticalAnchor))
        {
            AddSeparator();
            _top = AddAnchor(Icon.AlignTop, "Anchor to top", TextBoxAnchor.Top);
            _middle = AddAnchor(Icon.AlignMiddle, "Anchor to centre", TextBoxAnchor.Middle);
            _bottom = AddAnchor(Icon.AlignBottom, "Anchor to bottom", TextBoxAnchor.Bottom);
        }
        if (_parts.HasFlag(Part.Lists))
        {
            AddSeparator();
            _bullets = AddList(Icon.BulletList, "Bulleted list", TextListKind.Bulleted);
            _numbers = AddList(Icon.NumberedList, "Numbered list", TextListKind.Numbered);
        }
        if (_parts.HasFlag(Part.Indent))
        {
            AddButton(Icon.IndentIncrease, "Increase indent", () => IndentChanged?.Invoke(1));
            AddButton(Icon.IndentDecrease, "Decrease indent", () => IndentChanged?.Invoke(-1));
        }
        if (_parts.HasFlag(Part.LineSpacing))
        {
            AddSeparator();
            _lineSpacing = new Dropdown<LineSpacingChoice>(LineSpacings.ToArray()) { Width = 96, Tooltip = "Line spacing", AccessibleName = "Line spacing", TextSelector = choice => choice.Label };
            // Only the multiple is reported; the label is for display.
            _lineSpacing.SelectedItemChanged += choice => { if (!_showing) LineSpacingChosen?.Invoke(choice.Multiple); };
            Items.Add(_lineSpacing);
        }
        if (_parts.HasFlag(Part.ParagraphSpacing))
        {
            AddButton(Icon.ParagraphSpacingIncrease, "Increase paragraph spacing", () => ParagraphSpacingChanged?.Invoke(1));
            AddButton(Icon.ParagraphSpacingDecrease, "Decrease paragraph spacing", () => ParagraphSpacingChanged?.Invoke(-1));
        }
        if (_parts.HasFlag(Part.ClearFormatting))
        {
            AddSeparator();
            AddButton(Icon.ClearFormatting, "Clear direct formatting", () => FormattingCleared?.Invoke());
        }
        // The item count and widths change with Parts, so the bar has to be measured again.
        InvalidateMeasure();
    }

    private ToggleButton AddToggle(Icon icon, string tooltip, TextToggle which)
    {
        var button = new ToggleButton(string.Empty, Icon.None) { Icon = icon, Tooltip = tooltip, Variant = ButtonVariant.Subtle };
        button.CheckedChanged += on => { if (!_showing) ToggleChanged?.Invoke(which, on); };
        Items.Add(button);
        return button;
    }

    /// <summary>The index of the line spacing closest to <paramref name="multiple"/>; -1 when none is.</summary>
    private static int IndexOfSpacing(float multiple)
    {
        for (int i = 0; i < LineSpacings.Count; i++)
            if (Math.Abs(LineSpacings[i].Multiple - multiple) < 0.001f) return i;
        return -1;
    }

    private ToggleButton AddAlign(Icon icon, string tooltip, ParagraphAlign alignment)
    {
        var button = new ToggleButton(string.Empty, Icon.None) { Icon = icon, Tooltip = tooltip, Variant = ButtonVariant.Subtle };
        button.CheckedChanged += on =>
        {
            if (_showing) return;
            // Unchecking the pressed alignment button puts it straight back, so one alignment
            // always stays pressed once chosen. The re-check runs with _showing set, so it raises
            // no second event and AlignmentChosen is not invoked.
            if (!on) { _showing = true; try { button.IsChecked = true; } finally { _showing = false; } return; }
            AlignmentChosen?.Invoke(alignment);
            _showing = true;
            // The consumer hears only the chosen alignment. The other buttons are released
            // silently, under _showing, so their handlers return early instead of re-checking
            // themselves.
            try { foreach (var other in new[] { _left, _centre, _right, _justify }) if (other is not null && other != button) other.IsChecked = false; }
            finally { _showing = false; }
        };
        Items.Add(button);
        return button;
    }

    private ToggleButton AddAnchor(Icon icon, string tooltip, TextBoxAnchor anchor)
    {
        var button = new ToggleButton(string.Empty, Icon.None) { Icon = icon, Tooltip = tooltip, Variant = ButtonVariant.Subtle };
        button.CheckedChanged += on =>
        {
            if (_showing) return;
            // Same rule as alignment: the pressed anchor cannot be released by clicking it, and
            // the re-check raises no event.
            if (!on) { _showing = true; try { button.IsChecked = true; } finally { _showing = false; } return; }
            AnchorChosen?.Invoke(anchor);
            _showing = true;
            // Only the clicked anchor reaches AnchorChosen; the others are cleared without events.
            try { foreach (var other in new[] { _top, _middle, _bottom }) if (other is not null && other != button) other.IsChecked = false; }
            finally { _showing = false; }
        };
        Items.Add(button);
        return button;
    }

    private ToggleButton AddList(Icon icon, string tooltip, TextListKind kind)
    {
        var button = new ToggleButton(string.Empty, Icon.None) { Icon = icon, Tooltip = tooltip, Variant = ButtonVariant.Subtle };
        button.CheckedChanged += on =>
        {
            if (_showing) return;
            // Checking one marks the list active; unchecking it again REMOVES the list, which is how the
            // bullet and number buttons toggle in a word processor.
            ListChosen?.Invoke(on ? kind : TextListKind.None);
            // Releasing a list leaves the other list button as it is; it is only cleared when a
            // kind is chosen.
            if (!on) return;
            _showing = true;
            // Bulleted and numbered are exclusive. Checking one silently unchecks the other, so
            // the consumer gets a single ListChosen carrying the new kind.
            try { var other = button == _bullets ? _numbers : _bullets; if (other is not null) other.IsChecked = false; }
            finally { _showing = false; }
        };
        Items.Add(button);
        return button;
    }
}
