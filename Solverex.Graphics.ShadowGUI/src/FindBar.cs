using System.Globalization;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The inline search surface: a find field with next/previous/find-all and
/// its options, plus, on demand, the replace field. It starts with
/// <c>ShowBackground</c> on and allows overflow.
///
/// Results are listed below the strip in <see cref="Results"/>.
///
/// Pressing Enter in the find field searches forward; <see cref="SearchTextChanged"/>
/// fires on each edit for callers that search as you type.
///
/// A controller subscribes to the operations that make sense for what it
/// hosts. <see cref="AddOption{T}"/> accepts any further control the host
/// wants to offer next to the standard toggles.
/// </summary>
public sealed class FindBar : ToolBar
{
    private readonly TextBox _find = new("") { Name = "find-needle", Placeholder = "Find", Width = 200 };
    private readonly TextBox _replace = new("") { Name = "find-replacement", Placeholder = "Replace with", Width = 200 };
    private readonly Label _status = new("") { IsMuted = true, VerticalAlignment = VerticalAlignment.Middle };
    private readonly ToggleButton _matchCase;
    private readonly ToggleButton _wholeWords;
    private readonly ToggleButton _regex;
    private readonly ToggleButton _selectionOnly = new("Selection", Icon.None) { Tooltip = "Search only inside the selection", Variant = ButtonVariant.Subtle };
    private readonly List<Widget> _replaceControls = [];
    private bool _showReplace;

    /// <summary>Search. Returns false when nothing matched; the bar says so.</summary>
    public event Func<FindRequest, bool>? Search;
    /// <summary>Replace the current match with the replacement field's text.</summary>
    public event Func<FindRequest, string, bool>? Replace;
    /// <summary>Replace every match; returns the number replaced.</summary>
    public event Func<FindRequest, string, int>? ReplaceAll;
    /// <summary>The counterpart to <see cref="Search"/> that returns every match,
    /// shown in <see cref="Results"/>.</summary>
    public event Func<FindRequest, IReadOnlyList<FindResult>>? FindAll;
    public event Action<FindResult>? ResultActivated;
    public event Action<FindRequest>? OptionsChanged;
    /// <summary>Fires as the field text changes, for controllers that search as you type.</summary>
    public event Action<string>? SearchTextChanged;
    /// <summary>
    /// Raised by Close after the status and results are cleared; hiding the bar is left to the
    /// subscriber.
    /// </summary>
    public event Action? Closed;

    /// <summary>The flat list of matches from <see cref="DoFindAll"/>. Hidden
    /// until there is something to show; activating an item raises
    /// <see cref="ResultActivated"/>.</summary>
    public ListView<FindResult> Results { get; } = new()
    {
        Name = "find-results",
        AccessibleName = "Search results",
        Visible = false,
        HeightInUnits = 140,
        AlternatingRows = true,
        TextSelector = result => result.Context,
        DetailSelector = result => result.Location,
        EmptyMessage = "No matches",
    };

    public FindBar()
    {
        ShowBackground = true;
        AllowOverflow = true;

        _find.TextChanged += _ =>
        {
            // Editing the needle invalidates both the old status and any listed results before
            // hosts hear of the change.
            _status.Text = string.Empty;
            HideResults();
            SearchTextChanged?.Invoke(_find.Text);
        };
        _find.Submitted += _ => Find(backwards: false);

        _matchCase = new ToggleButton(string.Empty, Icon.None)
        {
            Icon = Icon.Character,
            Tooltip = "Match case",
            Variant = ButtonVariant.Subtle,
        };
        _wholeWords = new ToggleButton(string.Empty, Icon.None)
        {
            Icon = Icon.SpecialCharacter,
            Tooltip = "Whole words only",
            Variant = ButtonVariant.Subtle,
        };
        _regex = new ToggleButton(".*", Icon.None)
        {
            Tooltip = "Regular expression",
            Variant = ButtonVariant.Subtle,
        };

        Items.Add(new IconView(Icon.Search, 16) { VerticalAlignment = VerticalAlignment.Middle });
        Items.Add(_find);
        AddButton(Icon.ChevronUp, "Find previous", () => Find(backwards: true));
        AddButton(Icon.ChevronDown, "Find next", () => Find(backwards: false));
        AddButton(Icon.List, "Find all", () => DoFindAll());
        Items.Add(_matchCase);
        Items.Add(_wholeWords);
        Items.Add(_regex);
        AddSeparator();
        Items.Add(_status);
        AddSpacer();
        AddButton(Icon.Close, "Close", Close);

        BindKeys();

        Results.ItemActivated += result => ResultActivated?.Invoke(result);

        // Request reads the toggles fresh whenever a search runs. A shown
        // result list is stale against a changed option, so it is hidden.
        foreach (ToggleButton option in new[] { _matchCase, _wholeWords, _regex, _selectionOnly })
            option.CheckedChanged += _ => { HideResults(); OptionsChanged?.Invoke(Request); };
    }

    public string SearchText { get => _find.Text; set => _find.Text = value ?? string.Empty; }
    public string ReplacementText { get => _replace.Text; set => _replace.Text = value ?? string.Empty; }
    /// <summary>Whatever the bar last reported ("2 matches", "Not found").</summary>
    public string StatusText => _status.Text;
    /// <summary>The current search text and options.</summary>
    public FindRequest Request => new(_find.Text, _matchCase.IsChecked, _wholeWords.IsChecked,
        Regex: _regex.IsChecked, SelectionOnly: _selectionOnly.IsChecked);
    public bool UseRegex { get => _regex.IsChecked; set => _regex.IsChecked = value; }
    /// <summary>Search the selection only. Its toggle is shown with the
    /// replace controls.</summary>
    public bool SelectionOnly { get => _selectionOnly.IsChecked; set => _selectionOnly.IsChecked = value; }

    /// <summary>
    /// Shows or hides the replace controls, adding them the first time shown.
    /// Hiding also turns <see cref="SelectionOnly"/> off. Leaving it false
    /// gives a find-only bar.
    /// </summary>
    public bool ShowReplace
    {
        get => _showReplace;
        set
        {
            // Returning early on an unchanged value keeps BuildReplace and the re-measure from
            // running twice.
            if (_showReplace == value) return;
            _showReplace = value;
            // The selection toggle lives among the replace controls; once they are hidden it can't
            // be seen, so it is cleared rather than left silently narrowing searches.
            if (!value)
                _selectionOnly.IsChecked = false;
            // Built lazily once; later toggles only flip Visible on the same widgets.
            if (value && _replaceControls.Count == 0)
                BuildReplace();
            foreach (Widget control in _replaceControls)
                control.Visible = value;
            InvalidateMeasure();
        }
    }

    /// <summary>
    /// Focuses the find field and selects its text.
    /// </summary>
    public void FocusField(ShadowContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Focus(_find);
        _find.SelectAll();
    }

    /// <summary>
    /// Adds an option of the host's own, placing it before the separator
    /// that precedes the status text, next to the standard toggles.
    /// </summary>
    public T AddOption<T>(T control) where T : Widget
    {
        ArgumentNullException.ThrowIfNull(control);
        int at = Items.IndexOf(_status);
        // The separator is assumed to sit directly before the status label. If the label is first
        // or missing, the control goes at index 0.
        if (at > 0) at--; // before the separator
        Items.Insert(Math.Max(at, 0), control);
        InvalidateMeasure();
        return control;
    }

    /// <summary>Shows a host's message in the status area; it takes precedence
    /// over the outcome of the running request.</summary>
    public void Report(string text)
    {
        _status.Text = text ?? string.Empty;
        _reported = true;
    }

    /// <summary>
    /// Shows the outcome, unless the host has reported since the request started.
    /// </summary>
    private void Say(string text)
    {
        if (!_reported)
            _status.Text = text;
    }

    private bool _reported;

    private void BuildReplace()
    {
        // Relies on the spacer and close button being the last two items; the row lands just
        // before them. With fewer than two items it starts at 0.
        int index = Math.Max(0, Items.Count - 2); // before the trailing spacer and close
        List<Widget> row =
        [
            _replace,
            new Button("Replace", () => DoReplace()) { Variant = ButtonVariant.Default },
            new Button("Replace all", DoReplaceAll) { Variant = ButtonVariant.Default },
            _selectionOnly,
        ];
        for (int i = 0; i < row.Count; i++)
            Items.Insert(index + i, row[i]);
        _replaceControls.AddRange(row);

        // Subscribed here, not in the constructor, so Enter in the replacement field does nothing
        // until the row exists; it runs only once because BuildReplace runs once.
        _replace.Submitted += _ => DoReplace();
    }

    // The find buttons, the field's Enter and the previous shortcut share this path.
    private void Find(bool backwards)
    {
        // An empty needle never searches; it only clears the status, and leaves _reported as it
        // was.
        if (_find.Text.Length == 0) { _status.Text = string.Empty; return; }
        // Reset before invoking the handler so a Report call made during the search wins over the
        // outcome shown by Say.
        _reported = false;
        // A missing Search handler counts as no match, so the bar says "Not found".
        Say(Search?.Invoke(Request with { Backwards = backwards }) == true ? string.Empty : "Not found");
    }

    /// <summary>
    /// Fills <see cref="Results"/> with every match of the current inputs and
    /// returns the match count, which <see cref="StatusText"/> also reports.
    /// </summary>
    public int DoFindAll()
    {
        if (_find.Text.Length == 0) { HideResults(); return 0; }
        // Without a FindAll handler the list is left as it is and only the status is cleared.
        if (FindAll == null) { _status.Text = string.Empty; return 0; }

        _reported = false;
        // A null list from the handler is treated as zero matches.
        IReadOnlyList<FindResult> results = FindAll(Request) ?? Array.Empty<FindResult>();
        Results.SetItems(results);
        // The list stays hidden on zero matches; the status reports "Not found" instead of the
        // list's empty message.
        Results.Visible = results.Count > 0;
        Results.InvalidateMeasure();
        Say(results.Count == 0 ? "Not found" : $"{results.Count}{(results.Count == 1 ? " match" : " matches")}");
        return results.Count;
    }

    /// <summary>
    /// Hides the result list and clears it, as happens when the search text or
    /// options change and when the bar closes.
    /// </summary>
    public void HideResults()
    {
        // Already hidden and empty: skips a redundant SetItems and re-measure on every keystroke.
        if (!Results.Visible && Results.Items.Count == 0) return;
        Results.SetItems(Array.Empty<FindResult>());
        Results.Visible = false;
        Results.InvalidateMeasure();
    }

    private void DoReplace()
    {
        if (_find.Text.Length == 0) return;
        _reported = false;
        Say(Replace?.Invoke(Request, _replace.Text) == true ? string.Empty : "Not found");
    }

    private void DoReplaceAll()
    {
        if (_find.Text.Length == 0) return;
        _reported = false;
        // A missing ReplaceAll handler counts as zero replacements, so the bar says "Not found".
        int count = ReplaceAll?.Invoke(Request, _replace.Text) ?? 0;
        Say(count == 0 ? "Not found"
            : $"{count.ToString(CultureInfo.CurrentCulture)}{(count == 1 ? " replacement" : " replacements")}");
    }

    /// <summary>Closes the bar. Bound to Escape while a field has focus.</summary>
    public void Close()
    {
        _status.Text = string.Empty;
        HideResults();
        Closed?.Invoke();
    }

    private void BindKeys()
    {
        AcceleratorTable keys = new("find-bar");
        // Both fields share this table, so Escape closes the bar from either one.
        keys.Register(new KeyStroke(ShadowKey.Escape, KeyModifiers.None), "find.close", _ => Close());
        // Shares the "previous" path with the chevron-up button, searching backwards.
        keys.Register(new KeyStroke(ShadowKey.Enter, KeyModifiers.None), "find.previous", _ => Find(backwards: true));
        _find.Accelerators = keys;
        _replace.Accelerators = keys;
    }
}
