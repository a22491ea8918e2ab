/*
 * Checks ShadowGUI rules in two ways: by calling key tables, themes, the code document with its
 * undo stack, and the ruler directly, and by driving small screens through Headless, which builds
 * a widget tree and feeds it pointer and key events. Each test builds its own screen or objects,
 * so nothing is shared between tests. Pointer tests post a move to a point before pressing there,
 * as a real pointer would. Drag and Lines are the shared helpers for ruler drags and for reading
 * back every line of a document.
 */
using System.Numerics;
using Solverex.Graphics.ShadowGUI;

namespace Solverex.Tests.ShadowGUI;

/// <summary>The rules the jobs rest on: key ranges, routing, themes, scaling, code edits, the ruler.</summary>
public class ShadowGuiRuleTests
{
    /// <summary>
    /// The rows reach into the letter, digit, numpad and function-key runs, so each expected name
    /// checks that Describe counts from the start of its run: D7 gives "7" and NumPad3 gives "Num
    /// 3", while Return is named "Enter".
    /// </summary>
    [Theory]
    [InlineData(ShadowKey.A, "A")]
    [InlineData(ShadowKey.Z, "Z")]
    [InlineData(ShadowKey.D7, "7")]
    [InlineData(ShadowKey.NumPad3, "Num 3")]
    [InlineData(ShadowKey.F24, "F24")]
    [InlineData(ShadowKey.Return, "Enter")]
    public void KeyNamesCountAlongTheContiguousRuns(ShadowKey key, string name) =>
        Assert.Equal(name, KeyNames.Describe(key));

    /// <summary>
    /// Escape, the arrows, End, the function keys and NumPadEnter are claimed from the host;
    /// printable keys and NumPad5 are left to it.
    /// </summary>
    [Theory]
    [InlineData(ShadowKey.Escape, true)]
    [InlineData(ShadowKey.Left, true)]
    [InlineData(ShadowKey.End, true)]
    [InlineData(ShadowKey.F1, true)]
    [InlineData(ShadowKey.NumPadEnter, true)]
    [InlineData(ShadowKey.A, false)]
    [InlineData(ShadowKey.Space, false)]
    [InlineData(ShadowKey.NumPad5, false)]
    public void NavigationBlockIsClaimedFromTheHost(ShadowKey key, bool claimed) =>
        Assert.Equal(claimed, HostKeyClaim.ClaimsKey(key));

    /// <summary>
    /// Rows: Escape and Enter fire bare, a bare arrow and a bare letter do not, and the same letter
    /// fires once Control is held.
    /// </summary>
    [Theory]
    [InlineData(ShadowKey.Escape, KeyModifiers.None, true)]
    [InlineData(ShadowKey.Enter, KeyModifiers.None, true)]
    [InlineData(ShadowKey.Up, KeyModifiers.None, false)]
    [InlineData(ShadowKey.B, KeyModifiers.None, false)]
    [InlineData(ShadowKey.B, KeyModifiers.Control, true)]
    public void WhileTypingOnlyEscapeEnterTabAndChordsReachBindings(ShadowKey key, KeyModifiers modifiers, bool fires)
    {
        var fired = false;
        var box = new TextBox("");
        box.Accelerators = new AcceleratorTable("box");
        // The binding lives on the box's own table, and its handler only raises the flag.
        box.Accelerators.Register(new KeyStroke(key, modifiers), "probe", _ => fired = true);
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { box } });
        // Clicking the box gives it focus, so the key arrives while text is being typed.
        ui.Click(box);

        ui.Key(key, modifiers);

        Assert.Equal(fires, fired);
    }

    [Fact]
    public void PressDraggedOffAButtonDoesNotClickIt()
    {
        var clicks = 0;
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { new Button("OK", () => clicks++) } });
        var button = ui.Find<Button>();
        // The press starts at the button's centre so that it lands on the button.
        var on = button.SurfaceBounds.Center;

        ui.Post(new InputEvent.PointerMoved(on));
        ui.Post(new InputEvent.PointerPressed(on, PointerButton.Left));
        Assert.True(button.IsPressed);
        // Moving away before the release drags the press off the button, so the release must
        // neither click it nor leave it pressed.
        ui.Post(new InputEvent.PointerMoved(new Vector2(700, 500)));
        ui.Post(new InputEvent.PointerReleased(new Vector2(700, 500), PointerButton.Left));

        Assert.Equal(0, clicks);
        Assert.False(button.IsPressed);
    }

    [Fact]
    public void DisabledButtonAndButtonsUnderAModalIgnoreClicks()
    {
        var clicks = 0;
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical)
        {
            Items = { new Button("Off", () => clicks++) { Enabled = false }, new Button("Under", () => clicks++) }
        });

        // The disabled button is clicked first; the modal opens only afterwards, so the second
        // click lands on a button beneath it and both clicks must leave the count at 0.
        ui.Click(ui.Find<Button>(b => b.Text == "Off"));
        ui.Screen.OpenOverlay(new Dialog("Modal", new Label("x")).WithButtons(DialogButton.Ok()));
        ui.Click(ui.Find<Button>(b => b.Text == "Under"));

        Assert.Equal(0, clicks);
    }

    [Fact]
    public void KeyLeftUnconsumedByTheFocusedWidgetReachesItsScrollView()
    {
        var panel = new StackPanel(Orientation.Vertical) { Items = { new Button("first"), new Label("tall") { Height = 3000 } } };
        var ui = new Headless(_ => new ScrollView(panel));
        // Tab moves focus to the first button, which has no use for PageDown, so the key passes up
        // to the enclosing scroll view.
        ui.Key(ShadowKey.Tab);

        ui.Key(ShadowKey.PageDown);
        // Sixty frames give any scrolling motion time to move the offset before it is read.
        for (var i = 0; i < 60; i++) ui.Frame();

        Assert.True(ui.Find<ScrollView>().Offset.Y > 0);
    }

    [Fact]
    public void WheelPastAnInnerScrollViewsEndScrollsTheOuterOne()
    {
        // The inner view's 50-high content fits inside its 100-high box, so the inner view has no
        // room to scroll and the wheel must pass on to the outer view.
        var inner = new ScrollView(new Label("short") { Height = 50 }) { Height = 100 };
        var outer = new ScrollView(new StackPanel(Orientation.Vertical) { Items = { inner, new Label("tall") { Height = 3000 } } });
        var ui = new Headless(_ => outer);
        var at = inner.SurfaceBounds.Center;

        ui.Post(new InputEvent.PointerMoved(at));
        ui.Post(new InputEvent.Scrolled(at, 0, -3));
        for (var i = 0; i < 60; i++) ui.Frame();

        Assert.Equal(0, inner.Offset.Y);
        Assert.True(outer.Offset.Y > 0);
    }

    [Fact]
    public void DisplayScaleScalesThemeLengthsAndUnitSizes()
    {
        // HeightInUnits 20 lays out as 20 at scale 1, and the test expects 40 once the scale is 2.
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { new Label("x") { HeightInUnits = 20 } } });
        var label = ui.Find<Label>();
        Assert.Equal(20, label.Bounds.Height);

        // The frame lets layout and the theme pick up the new scale before the sizes are read.
        ui.App.DisplayScale = 2;
        ui.Frame();

        Assert.Equal(40, label.Bounds.Height);
        Assert.Equal(2 * Metrics.Default().ControlHeight, ui.App.Theme.Metrics.ControlHeight);
        Assert.Equal(2 * Typography.Default().Body, ui.App.Theme.Typography.Body);
    }

    [Fact]
    public void ThemeVariantsCopyTheRecordsTheyChange()
    {
        var skylight = Theme.Skylight();

        // Compact removes 5 from ControlHeight but keeps the very same Colors object; HighContrast
        // sets the border width to 2 and turns motion off.
        var compact = skylight.Compact();
        var contrast = Theme.HighContrast();

        Assert.Equal(skylight.Metrics.ControlHeight - 5, compact.Metrics.ControlHeight);
        Assert.Same(skylight.Colors, compact.Colors);
        Assert.Equal(2f, contrast.Metrics.BorderWidth);
        Assert.False(contrast.Motion.Enabled);
        // Series wraps its index, so index SeriesColors.Length gives the same colour as index 0.
        Assert.Equal(skylight.Colors.Series(0), skylight.Colors.Series(skylight.Colors.SeriesColors.Length));
    }

    [Fact]
    public void LanguageFontsGoAheadOfTheThemeFamiliesWithoutTouchingTheBaseTheme()
    {
        var theme = Theme.Skylight();
        var app = new ShadowApplication(200, 100, theme);

        // A language font goes in front of the app theme's UI families, and the theme's own
        // families follow it in their original order, while the base theme keeps its first family.
        app.Localization.Use("ja");
        Assert.Equal("Noto Sans CJK JP", app.Theme.Typography.UiFamilies[0]);
        Assert.Equal(theme.Typography.UiFamilies, app.Theme.Typography.UiFamilies[^theme.Typography.UiFamilies.Length..]);
        Assert.Equal("Inter", theme.Typography.UiFamilies[0]);

        // Switching back to a language without its own fonts hands back the very theme instance
        // the app was built with.
        app.Localization.Use("en");
        Assert.Same(theme, app.Theme);
    }

    [Fact]
    public void UndoingACoalescedRunRestoresTheTextAndKeepsUntouchedLines()
    {
        var document = new CodeDocument("one\ntwo\nthree");
        var first = document.GetLine(0);
        var last = document.GetLine(2);
        var undo = new CodeUndoStack();
        // "one\n" takes offsets 0 to 3 and "two" takes 4 to 6, so offset 7 is the end of "two".
        // Inserting "!" there and then "\nnew" at 8 gives the lines one, two!, new, three.
        var typed = new[] { new CodeChange(7, "", "!"), new CodeChange(8, "", "\nnew") };
        foreach (var change in typed)
        {
            document.Apply(change);
            // Both edits are recorded as Typing, and the undo count of 1 shows they merged into a
            // single entry.
            undo.Record(change, EditKind.Typing, 0.1, default, default);
        }
        Assert.Equal(["one", "two!", "new", "three"], Lines(document));
        Assert.Equal(1, undo.UndoCount);

        // The inverse changes are applied in the order the popped entry lists them.
        foreach (var change in undo.PopUndo().InverseChanges)
            document.Apply(change);

        Assert.Equal(["one", "two", "three"], Lines(document));
        // Same checks that lines the edit never touched are kept as the same objects rather than
        // rebuilt.
        Assert.Same(first, document.GetLine(0));
        Assert.Same(last, document.GetLine(2));
        Assert.True(undo.CanRedo);
    }

    [Fact]
    public void DraggingRulerMarkersMovesTheIndentAndTheTabStop()
    {
        // The content runs from 0 to 400 on a page 500 long, with one tab stop at 200.
        var ruler = new Ruler { ContentStart = 0, ContentEnd = 400, PageExtent = 500 };
        ruler.TabStops.Add(new RulerTabStop(200));
        var moved = new List<RulerMarker>();
        ruler.MarkerMoved += (marker, _) => moved.Add(marker);
        var tabMoves = 0;
        ruler.TabStopMoved += (_, _) => tabMoves++;
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { ruler } });

        // The start indent is dragged 40 to the right and the tab stop 30; both must then report a
        // move and have a larger position.
        Drag(ui, ruler.MarkerRect(RulerMarker.StartIndent).Center, new Vector2(40, 0));
        Drag(ui, ruler.TabRect(0).Center, new Vector2(30, 0));

        Assert.Contains(RulerMarker.StartIndent, moved);
        Assert.True(ruler.StartIndent > 0);
        Assert.True(tabMoves > 0);
        Assert.True(ruler.TabStops[0].Position > 200);
    }

    /// <summary>
    /// The pointer stops halfway before reaching the end, so the ruler sees one move in the middle
    /// of the drag before the release.
    /// </summary>
    private static void Drag(Headless ui, Vector2 from, Vector2 by)
    {
        ui.Post(new InputEvent.PointerMoved(from));
        ui.Post(new InputEvent.PointerPressed(from, PointerButton.Left));
        ui.Post(new InputEvent.PointerMoved(from + by * 0.5f));
        ui.Post(new InputEvent.PointerMoved(from + by));
        ui.Post(new InputEvent.PointerReleased(from + by, PointerButton.Left));
    }

    /// <summary>
    /// Reads the lines from 0 to LineCount - 1 so whole documents can be compared as arrays.
    /// </summary>
    private static string[] Lines(CodeDocument document) =>
        Enumerable.Range(0, document.LineCount).Select(document.GetLine).ToArray();
}
