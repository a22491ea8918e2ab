using System;
using System.Collections.Generic;
using System.Drawing;

namespace Solverex.GUIApplication;

/// <summary>
/// A graphical Solverex application: a window with a screen drawn on it, and
/// clicks, typing, and the passage of time reported to it as they happen.
///
/// The screen is described, as a tree of elements, by what runs during Build;
/// pressing a button that is bound to an intent runs the Clicked callback with
/// that intent. Time arrives as Update(milliseconds since the last update);
/// typing arrives as KeyPressed, one report per key struck.
/// </summary>
[Solverex.CoreEngine.Types.ProceduralApplicationDriver("LeanGUIHost.SolverexGUIWindow, LeanGUIHost")]
public class GUIApplication
{
    /// <summary>
    /// The name of each of the five callbacks, as a project names it.
    /// </summary>
    public static class Callbacks
    {
        /// <summary>Once, before anything is drawn.</summary>
        public const string Start = "Start";
        /// <summary>Once per screen; the screen is made from what this runs.</summary>
        public const string Build = "Build";
        /// <summary>Once per press of a button that had an intent bound to it, naming which.</summary>
        public const string Clicked = "Clicked";
        /// <summary>Once per key struck, naming it.</summary>
        public const string KeyPressed = "KeyPressed";
        /// <summary>Repeatedly while the application is running, naming the time since the last one.</summary>
        public const string Update = "Update";
    }

    /// <summary>The window's size, as it is wanted.</summary>
    public Size DesiredWindowSize { get; set; } = new Size(480, 640);
    /// <summary>The window's title, as it is wanted.</summary>
    public string DesiredWindowTitle { get; set; } = "Solverex";

    /// <summary>The one screen this application is drawn as; reset by each RunBuild.</summary>
    public ScreenDescription Screen { get; } = new ScreenDescription();
    /// <summary>
    /// Whether the screen should be built afresh, as asked by Rebuild; cleared
    /// by RunBuild.
    /// </summary>
    private bool _rebuildRequested;

    /// <summary>
    /// Once, before anything is drawn.
    /// </summary>
    protected virtual void Start() { }

    /// <summary>
    /// Once per screen: describes it, element by element, in order, and what
    /// each button is bound to when it is pressed.
    /// </summary>
    protected virtual void Build() { }

    /// <summary>
    /// Once per press of a button that had an intent bound to it; the intent
    /// is what the button was bound to in Build, not its caption.
    /// </summary>
    /// <param name="intent">The intent the pressed button was bound to.</param>
    protected virtual void Clicked(string intent) { }

    /// <summary>
    /// Once per key struck.
    /// </summary>
    /// <param name="key">The key that was struck, such as "a", "A", or "Enter".</param>
    protected virtual void KeyPressed(string key) { }

    /// <summary>
    /// Repeatedly while the application is running.
    /// </summary>
    /// <param name="deltaTimeMilliseconds">Milliseconds since the last Update.</param>
    protected virtual void Update(double deltaTimeMilliseconds) { }

    /// <summary>Runs the Start callback.</summary>
    public void RunEntry() => Start();

    /// <summary>
    /// Describes the screen afresh, as the Build callback says it goes, and
    /// clears any request for a rebuild; an error when Build leaves a container
    /// open.
    /// </summary>
    public void RunBuild()
    {
        // Everything an earlier Build described goes first, along with the names it took, so this
        // Build can reuse them without being told they are already taken.
        Screen.Reset();
        // The request is cleared before Build runs rather than after, so a Rebuild asked for from
        // inside Build survives and is still there to be seen once this build is done.
        _rebuildRequested = false;
        Build();
        // Screen stays as Build left it when this throws: Reset has already run, ScreenVersion is
        // not bumped, and the containers are still open.
        if (Screen.OpenDepth > 0)
            throw new InvalidOperationException(
                $"Build ended with {Screen.OpenDepth} container(s) still open. Every Begin needs an End, and the screen cannot be shown until it does.");
        // Counted only once a build has finished with every container closed, so a host comparing
        // versions never picks up a half-made screen.
        ScreenVersion++;
    }

    /// <summary>Runs Clicked with the intent the pressed button was bound to.</summary>
    /// <param name="intent">The intent to report.</param>
    public void RunClicked(string intent) => Clicked(intent);

    /// <summary>Runs KeyPressed with the key struck.</summary>
    /// <param name="key">The key to report.</param>
    public void RunKeyPressed(string key) => KeyPressed(key);

    /// <summary>Runs Update with the elapsed time.</summary>
    /// <param name="deltaTimeMilliseconds">The number to report.</param>
    public void RunUpdate(double deltaTimeMilliseconds) => Update(deltaTimeMilliseconds);

    /// <summary>
    /// Reports a new frame, keeping the time since the last one.
    /// </summary>
    /// <param name="deltaTimeMilliseconds">Milliseconds since the last frame.</param>
    public void BeginFrame(double deltaTimeMilliseconds)
    {
        // Only the most recent delta is kept; two BeginFrame calls in a row leave the second one's
        // value, with nothing added up between them.
        ElapsedTime = deltaTimeMilliseconds;
        // BeginFrame does not clear the presses and keys; only EndFrame does, so anything reported
        // between an EndFrame and the next BeginFrame still counts toward that next frame.
        InFrame = true;
    }

    /// <summary>Reports that the frame has ended, and forgets the presses and keys reported during it.</summary>
    public void EndFrame()
    {
        // The queued notices and any Close or Rebuild request are left alone here; only the
        // per-frame presses and keys are forgotten.
        InFrame = false;
        _clickedThisFrame.Clear();
        _keysThisFrame.Clear();
    }

    /// <summary>Whether a frame has begun and not yet ended.</summary>
    public bool InFrame { get; private set; }
    /// <summary>
    /// Starts at zero and changes only in BeginFrame, so it keeps its value after EndFrame until
    /// the next frame begins.
    /// </summary>
    private double ElapsedTime { get; set; }

    /// <summary>The time given to the most recent BeginFrame, in milliseconds; zero until there has been one.</summary>
    public double GetElapsedTime() => ElapsedTime;

    /// <summary>
    /// Reports that a button bound to this intent was pressed, and runs
    /// Clicked with it; reporting one that is null or empty is an error.
    /// </summary>
    /// <param name="intent">The intent the pressed button was bound to.</param>
    public void ReportClick(string intent)
    {
        // Ordinal matching means "OK" and "ok" count as two separate intents.
        ArgumentException.ThrowIfNullOrEmpty(intent);
        // The intent is recorded before Clicked runs, so a Clicked override that calls WasClicked
        // already sees its own press.
        _clickedThisFrame.Add(intent);
        // Pressing the same intent twice in one frame runs Clicked both times, yet the set keeps
        // only one entry for it.
        RunClicked(intent);
    }

    /// <summary>Whether a button bound to this intent has been pressed since the last EndFrame; false for a null intent.</summary>
    /// <param name="intent">The intent to ask about.</param>
    public bool WasClicked(string intent) => intent is not null && _clickedThisFrame.Contains(intent);

    /// <summary>Every intent pressed since the last EndFrame.</summary>
    public IReadOnlyCollection<string> ClickedThisFrame => _clickedThisFrame;

    /// <summary>
    /// Reports a press as ReportClick does, ignoring a null or empty intent
    /// instead of treating it as an error.
    /// </summary>
    /// <param name="intent">The intent the pressed button was bound to.</param>
    public void Press(string intent)
    {
        // Routing through ReportClick keeps the record and the callback the same, whichever of the
        // two entry points a host uses.
        if (!string.IsNullOrEmpty(intent)) ReportClick(intent);
    }

    /// <summary>
    /// Ordinal comparison: no case folding and no culture rules, so intents must match exactly,
    /// character for character.
    /// </summary>
    private readonly HashSet<string> _clickedThisFrame = new(StringComparer.Ordinal);

    /// <summary>
    /// Reports that this key was struck, and runs KeyPressed with it;
    /// reporting one that is null or empty is an error.
    /// </summary>
    /// <param name="key">The key that was struck, such as "a", "A", or "Enter".</param>
    public void ReportKey(string key)
    {
        // A key is recorded exactly as given; "a" and "A" are told apart under ordinal comparison.
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Recorded before KeyPressed runs, so WasKeyPressed already answers true from within that
        // callback.
        _keysThisFrame.Add(key);
        RunKeyPressed(key);
    }

    /// <summary>Whether this key has been struck since the last EndFrame; false for a null key.</summary>
    /// <param name="key">The key to ask about, such as "a", "A", or "Enter".</param>
    public bool WasKeyPressed(string key) => key is not null && _keysThisFrame.Contains(key);

    /// <summary>Every key struck since the last EndFrame.</summary>
    public IReadOnlyCollection<string> KeysThisFrame => _keysThisFrame;

    /// <summary>
    /// A set keeps only the distinct keys of a frame, not the order they were struck in or how many
    /// times.
    /// </summary>
    private readonly HashSet<string> _keysThisFrame = new(StringComparer.Ordinal);

    /// <summary>
    /// Sets the size the window is wanted at.
    /// </summary>
    /// <param name="width">The width, in pixels.</param>
    /// <param name="height">The height, in pixels.</param>
    public void SetWindowSize(double width = 480, double height = 640) =>
        DesiredWindowSize = new Size((int)width, (int)height);

    /// <summary>
    /// Sets the title the window is wanted to show.
    /// </summary>
    /// <param name="title">The title; null for none.</param>
    public void SetWindowTitle(string title = "Solverex") => DesiredWindowTitle = title ?? string.Empty;

    /// <summary>Whether Close has been asked for.</summary>
    public bool CloseRequested { get; private set; }

    /// <summary>
    /// Asks that the window close; it only marks the request, so the script
    /// that asked for it is not interrupted.
    /// </summary>
    public void Close() => CloseRequested = true;

    /// <summary>
    /// Nothing here caps this queue; it grows until TakePendingNotices empties it.
    /// </summary>
    private readonly List<string> _pendingNotices = [];

    /// <summary>
    /// Queues a notice for the window to show; successive calls queue in
    /// request order, and null or empty messages are ignored.
    /// </summary>
    /// <param name="message">The message to queue.</param>
    public void ShowNotice(string message)
    {
        // Whitespace-only messages are still queued; only null and "" are dropped.
        if (!string.IsNullOrEmpty(message)) _pendingNotices.Add(message);
    }

    /// <summary>
    /// Every notice queued since the last call, in request order, emptying
    /// the queue as it does so.
    /// </summary>
    public string[] TakePendingNotices()
    {
        // A copy is taken before clearing, so a caller holding the array is unaffected by notices
        // queued later.
        string[] pending = _pendingNotices.ToArray();
        _pendingNotices.Clear();
        return pending;
    }

    /// <summary>How many times this application's screen has been built.</summary>
    public int ScreenVersion { get; private set; }

    /// <summary>
    /// Asks that the screen be built afresh; asking does not change the screen
    /// on its own, and the ask is cleared by the next RunBuild.
    /// </summary>
    public void Rebuild() => _rebuildRequested = true;

    /// <summary>Whether Rebuild has been asked for since the last RunBuild.</summary>
    public bool RebuildRequested => _rebuildRequested;

    // --- Describing the screen; called from Build. ---
    //
    // A tool names the screen by what is in it, in the order it is drawn, and
    // arranges it with containers around it: a column, a row, a grid, a card.
    // Every Begin waits for an End, so the close does not have to be told what
    // was open.

    /// <summary>Opens a column: its children are arranged top to bottom.</summary>
    /// <param name="spacing">The gap between consecutive children, in pixels.</param>
    /// <param name="name">A name for the container itself, or null for none.</param>
    public void BeginColumn(double spacing = 10, string? name = null) =>
        Screen.Open(new ScreenElement(ElementKind.Column) { Name = NullIfBlank(name), Spacing = spacing });

    /// <summary>Opens a row: its children are arranged left to right.</summary>
    /// <param name="spacing">The gap between consecutive children, in pixels.</param>
    /// <param name="name">A name for the container itself, or null for none.</param>
    public void BeginRow(double spacing = 8, string? name = null) =>
        Screen.Open(new ScreenElement(ElementKind.Row) { Name = NullIfBlank(name), Spacing = spacing });

    /// <summary>
    /// Opens a grid of the given number of columns and, optionally, rows.
    /// </summary>
    /// <param name="columns">How many columns the grid has; at least 1.</param>
    /// <param name="rows">How many rows the grid has, or 0 for as many as needed.</param>
    /// <param name="spacing">The gap between neighbouring cells, in pixels.</param>
    /// <param name="name">A name for the container itself, or null for none.</param>
    public void BeginGrid(int columns = 2, int rows = 0, double spacing = 8, string? name = null)
    {
        if (columns < 1) throw new ArgumentOutOfRangeException(nameof(columns), columns, "A grid needs at least one column.");
        if (rows < 0) throw new ArgumentOutOfRangeException(nameof(rows), rows, "A grid's row count is a count, or 0 for as many as needed.");
        Screen.Open(new ScreenElement(ElementKind.Grid) { Name = NullIfBlank(name), Columns = columns, Rows = rows, Spacing = spacing });
    }

    /// <summary>
    /// Opens a card, with an optional title and subtitle.
    /// </summary>
    /// <param name="title">The card's title; null or empty for none.</param>
    /// <param name="subtitle">The words shown beneath the title, or null for none.</param>
    /// <param name="name">A name for the container itself, or null for none.</param>
    public void BeginCard(string? title = null, string? subtitle = null, string? name = null) =>
        Screen.Open(new ScreenElement(ElementKind.Card) { Name = NullIfBlank(name), Text = title ?? string.Empty, Subtitle = NullIfBlank(subtitle) });

    /// <summary>Closes the container Begin opened most recently.</summary>
    public void End() => Screen.End();

    /// <summary>
    /// Adds a line of text.
    /// </summary>
    /// <param name="text">The words to show.</param>
    /// <param name="name">A name for it, so it can be found again, or null for none.</param>
    /// <param name="role">What kind of words these are: body, caption, subtitle, title, or display.</param>
    /// <param name="alignment">Where the words are set: Left, Center, or Right.</param>
    public void AddLabel(string text = "", string? name = null, LabelRole role = LabelRole.Body, TextAlignment alignment = TextAlignment.Left) =>
        Screen.Add(new ScreenElement(ElementKind.Label) { Name = NullIfBlank(name), Text = text ?? string.Empty, Role = role, Alignment = alignment });

    /// <summary>
    /// Adds a button bound to this intent, or to its caption when no intent is
    /// given, so pressing it runs Clicked with that; unless named otherwise,
    /// the button is named after what it is bound to.
    /// </summary>
    /// <param name="text">The caption the button shows.</param>
    /// <param name="intent">The intent pressing this button is bound to, or null to use the caption.</param>
    /// <param name="kind">How the button is styled.</param>
    /// <param name="name">A name for it, or null to use what it is bound to.</param>
    public void AddButton(string text, string? intent = null, ButtonKind kind = ButtonKind.Secondary, string? name = null)
    {
        // Whitespace is treated as missing too: intent "  " with text "Save" binds to "Save", and
        // when both are blank, nothing can be bound and it throws.
        string bound = NullIfBlank(intent) ?? NullIfBlank(text) ?? throw new ArgumentException(
            "A button with no caption needs an intent, or pressing it would mean nothing.", nameof(intent));
        // A button falls back to its bound intent for a name, so two buttons bound to the same
        // intent without names of their own collide as duplicate names in Add.
        Screen.Add(new ScreenElement(ElementKind.Button)
        {
            Name = NullIfBlank(name) ?? bound,
            Text = text ?? string.Empty,
            Intent = bound,
            Button = kind,
        });
    }

    /// <summary>
    /// Adds a text box a person may edit, under a name that may not be blank,
    /// so GetText can read it back.
    /// </summary>
    /// <param name="name">A name for it.</param>
    /// <param name="text">The words it begins with.</param>
    /// <param name="placeholder">The words it shows while it holds none.</param>
    public void AddTextBox(string name, string text = "", string placeholder = "")
    {
        // A text box is always named, so GetText and SetText can always reach it; the name is used
        // as given, not trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Screen.Add(new ScreenElement(ElementKind.TextBox) { Name = name, Text = text ?? string.Empty, Placeholder = placeholder ?? string.Empty });
    }

    /// <summary>
    /// Adds empty space: of a fixed size when one is asked for, otherwise
    /// space that stretches.
    /// </summary>
    /// <param name="size">The spacer's size, in pixels; zero for one that stretches instead.</param>
    public void AddSpacer(double size = 0) => Screen.Add(new ScreenElement(ElementKind.Spacer)
    {
        Width = size > 0 ? size : double.NaN,
        Height = size > 0 ? size : double.NaN,
        Stretch = size > 0 ? 0 : 1,
    });

    /// <summary>Adds a divider, for separating one group of a screen from the next.</summary>
    public void AddDivider() => Screen.Add(new ScreenElement(ElementKind.Divider));

    // --- Acting on the element added most recently, or on a named one. ---

    /// <summary>
    /// Sets the stretch weight of the element added most recently; a negative
    /// weight counts as zero.
    /// </summary>
    /// <param name="weight">How much of the space left over is asked for.</param>
    public void SetStretch(double weight = 1) => Screen.RequireLast("Set Stretch").Stretch = Math.Max(0, weight);

    /// <summary>
    /// Fixes the element added most recently to this width or height;
    /// NaN for either leaves that dimension unfixed.
    /// </summary>
    /// <param name="width">Its width, in pixels; NaN for none.</param>
    /// <param name="height">Its height, in pixels; NaN for none.</param>
    public void SetSize(double width = double.NaN, double height = double.NaN)
    {
        // Both dimensions are set on every call, so leaving one as NaN clears a size fixed earlier
        // for it.
        ScreenElement element = Screen.RequireLast("Set Size");
        element.Width = width;
        element.Height = height;
    }

    /// <summary>
    /// Places the element added most recently at this cell of its grid,
    /// spanning this many rows and columns.
    /// </summary>
    /// <param name="row">The row it begins in, from 0.</param>
    /// <param name="column">The column it begins in, from 0.</param>
    /// <param name="rowSpan">How many rows it spans; at least 1.</param>
    /// <param name="columnSpan">How many columns it spans; at least 1.</param>
    public void PlaceInGrid(int row, int column, int rowSpan = 1, int columnSpan = 1) =>
        Screen.RequireLast("Place In Grid").Placement = new GridPlacement(
            Math.Max(0, row), Math.Max(0, column), Math.Max(1, rowSpan), Math.Max(1, columnSpan));

    /// <summary>
    /// Sets the padding of the element added most recently; a negative
    /// padding counts as zero.
    /// </summary>
    /// <param name="padding">The padding, in pixels.</param>
    public void SetPadding(double padding = 14) => Screen.RequireLast("Set Padding").Padding = Math.Max(0, padding);

    /// <summary>
    /// Replaces what the named element shows and, for a text box, what it
    /// holds.
    /// </summary>
    /// <param name="name">The name it was added under.</param>
    /// <param name="text">The words it is to show, or to hold.</param>
    public void SetText(string name, string text = "") => Screen.Find(name).Text = text ?? string.Empty;

    /// <summary>
    /// The words the named element holds; an error for a name that is not
    /// there.
    /// </summary>
    /// <param name="name">The element's name.</param>
    public string GetText(string name) => Screen.Find(name).Text;

    /// <summary>Sets whether the named element is enabled.</summary>
    /// <param name="name">The element's name.</param>
    /// <param name="enabled">Whether it is enabled.</param>
    public void SetEnabled(string name, bool enabled = true) => Screen.Find(name).Enabled = enabled;

    /// <summary>Shows or hides the named element without removing it from the screen's description.</summary>
    /// <param name="name">The element's name.</param>
    /// <param name="visible">Whether it is shown.</param>
    public void SetVisible(string name, bool visible = true) => Screen.Find(name).Visible = visible;

    /// <summary>Whether an element has this name, without it being an error either way.</summary>
    /// <param name="name">The name to ask about.</param>
    public bool HasElement(string name) => Screen.FindOrDefault(name) != null;

    /// <summary>
    /// Turns whitespace-only into null, so "  " counts as no name at all, and there is no clash
    /// over blank names.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>The keys known by name rather than by the character they print.</summary>
    public static readonly string[] NamedKeys =
    [
        "Enter", "Escape", "Backspace", "Tab", "Delete", "Insert",
        "Left", "Right", "Up", "Down", "Home", "End", "Page Up", "Page Down",
        "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
    ];
}
