/*
 * Tests the GUIApplication base class through two subclasses. Greeter overrides Start, Build,
 * Clicked and KeyPressed, while Scripted runs whatever build action it is given, so one layout or
 * one mistake can be tried per test. Tests drive the app as a host would: RunEntry, then RunBuild,
 * then BeginFrame, reported clicks and keys, and EndFrame. They then read back the screen tree,
 * texts, notices and the close request.
 */
using Solverex.GUIApplication;

namespace Solverex.Tests.GuiApps;

public class GUIApplicationTests
{
    /// <summary>A small app as a catalog package would write it: a counter, a name box, a greeting and a quit button.</summary>
    private sealed class Greeter : GUIApplication.GUIApplication
    {
        /// <summary>
        /// The app's own count, shown through the label named "count".
        /// </summary>
        private int _count;

        protected override void Start() => SetWindowTitle("Greeter");

        protected override void Build()
        {
            // Each Begin call opens a container that a matching End closes; everything sits in
            // this column, so Root has one child.
            BeginColumn(name: "main");
            AddLabel(_count.ToString(), name: "count", role: LabelRole.Title);
            AddTextBox("name", placeholder: "Your name");
            BeginRow();
            // The second argument is the intent. Quit is given none, so its caption serves as both
            // its intent and its name, which is what Clicked checks.
            AddButton("Add one", "add", ButtonKind.Primary);
            AddButton("Quit");
            End();
            End();
        }

        protected override void Clicked(string intent)
        {
            // Pre-increment makes the first click show "1".
            if (intent == "add") SetText("count", (++_count).ToString());
            if (intent == "Quit") Close();
        }

        protected override void KeyPressed(string key)
        {
            if (key == "Enter") ShowNotice("Hello, " + GetText("name"));
        }
    }

    private sealed class Scripted(Action<GUIApplication.GUIApplication> build) : GUIApplication.GUIApplication
    {
        protected override void Build() => build(this);
    }

    [Fact]
    public void AppBuildsItsScreenReactsToClicksKeysAndTextPostsNoticesAndAsksToClose()
    {
        var app = new Greeter();
        // RunEntry runs Start, which sets the title, and RunBuild runs Build; one build leaves
        // ScreenVersion at 1.
        app.RunEntry();
        app.RunBuild();
        Assert.Equal("Greeter", app.DesiredWindowTitle);
        Assert.Equal(1, app.ScreenVersion);
        var main = Assert.Single(app.Screen.Root.Children);
        // Descendants lists the row before its two buttons.
        Assert.Equal([ElementKind.Label, ElementKind.TextBox, ElementKind.Row, ElementKind.Button, ElementKind.Button],
            main.Descendants().Select(element => element.Kind));

        // Clicks and keys reported inside the frame stay visible through WasClicked and
        // WasKeyPressed until EndFrame clears them.
        app.BeginFrame(16);
        app.ReportClick("add");
        Assert.Equal("1", app.GetText("count"));
        Assert.True(app.WasClicked("add"));
        // The host writes what was typed into the text box back into the element.
        app.Screen.Find("name").Text = "Ada";
        app.ReportKey("Enter");
        Assert.True(app.WasKeyPressed("Enter"));
        app.EndFrame();
        Assert.False(app.WasClicked("add"));
        // TakePendingNotices drains the queue, so a second call returns nothing.
        Assert.Equal(["Hello, Ada"], app.TakePendingNotices());
        Assert.Empty(app.TakePendingNotices());

        Assert.False(app.CloseRequested);
        // Press reaches Clicked with "Quit", which calls Close and sets CloseRequested.
        app.Press("Quit");
        Assert.True(app.CloseRequested);
    }

    [Fact]
    public void GridPlacementClampsToTheGridAndBadGridsAreRefused()
    {
        var app = new Scripted(a =>
        {
            a.BeginGrid(columns: 3);
            a.AddLabel("x");
            // As the expected placement shows, row -2 is clamped to 0 and the row span of 0 is
            // raised to 1. Column 1 with a span of 2 fits within the 3 columns.
            a.PlaceInGrid(-2, 1, rowSpan: 0, columnSpan: 2);
            a.End();
        });
        app.RunBuild();
        var grid = Assert.Single(app.Screen.Root.Children);
        Assert.Equal(new GridPlacement(0, 1, 1, 2), Assert.Single(grid.Children).Placement);

        // Zero columns or negative rows are refused when the build runs.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Scripted(a => a.BeginGrid(columns: 0)).RunBuild());
        Assert.Throws<ArgumentOutOfRangeException>(() => new Scripted(a => a.BeginGrid(rows: -1)).RunBuild());
    }

    [Fact]
    public void NamedLookupsFailWithTheNamesThereAre()
    {
        var app = new Scripted(a => { a.AddTextBox("b"); a.AddButton("Go", name: "a"); a.AddLabel("unnamed"); });
        app.RunBuild();
        Assert.False(app.HasElement("c"));
        var missing = Assert.Throws<KeyNotFoundException>(() => app.GetText("c"));
        // The message lists the existing names in order, here the button "a" and the text box "b";
        // the unnamed label is left out.
        Assert.EndsWith("Named: a, b.", missing.Message);

        var empty = new Scripted(a => a.AddLabel("unnamed"));
        empty.RunBuild();
        Assert.Contains("nothing on this screen has a name", Assert.Throws<KeyNotFoundException>(() => empty.SetText("c", "x")).Message);

        // Two buttons bound to one intent, both unnamed, take the same name.
        var clash = new Scripted(a => { a.AddButton("Save"); a.AddButton("Save"); });
        // Each Save button takes its caption as its name, so the second one clashes with the
        // first.
        Assert.Contains("`Save` is already taken by a Button", Assert.Throws<InvalidOperationException>(clash.RunBuild).Message);
    }

    [Theory]
    [InlineData("open", typeof(InvalidOperationException))]
    [InlineData("end", typeof(InvalidOperationException))]
    [InlineData("knob", typeof(InvalidOperationException))]
    [InlineData("button", typeof(ArgumentException))]
    public void BuildMistakesAreRefused(string mistake, Type error)
    {
        var app = new Scripted(a =>
        {
            switch (mistake)
            {
                case "open": a.BeginCard("Unclosed"); break;
                case "end": a.End(); break;
                case "knob": a.SetPadding(); break;
                case "button": a.AddButton(" ", " "); break;
            }
        });
        // Each mistake throws during the build: a card left open, End with nothing open,
        // SetPadding with no arguments, or a blank button. ScreenVersion stays 0, so a failed
        // build does not count as a screen.
        Assert.Throws(error, app.RunBuild);
        Assert.Equal(0, app.ScreenVersion);
    }
}
