/*
 * These tests drive real widgets without a window. Each one builds widgets, hosts them in
 * Headless, sends clicks and keys, then reads widget state, overlays or pixels. Most tests run a
 * Frame after opening an overlay or after key presses and before reading the result. Tests that
 * touch the disk make their own temporary folder and delete it afterwards.
 */
using System.Numerics;
using Solverex.Graphics.ShadowGUI;
using Solverex.Graphics.ShadowGUI.Printing;

namespace Solverex.Tests.ShadowGUI;

/// <summary>The rules the toolkit's controls keep beyond a plain click: latching, mixed and grouped
/// checks, keyboard paths, dialog closing and the file browser's hidden entries.</summary>
public class ControlsTests
{
    private static Headless Show(params Widget[] widgets)
    {
        // A vertical panel with 8 spacing stacks the widgets, so each has its own place for clicks
        // to land.
        var panel = new StackPanel(Orientation.Vertical, 8f);
        foreach (var widget in widgets) panel.Items.Add(widget);
        // The factory ignores its context argument and returns the same panel.
        return new Headless(_ => panel);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void ToggleButton_ClickFlipsUnlessUncheckIsDisallowed(bool allowUncheck, bool checkedAfterTwoClicks)
    {
        var toggle = new ToggleButton("Bold", Icon.Bold) { AllowUncheck = allowUncheck };
        var heard = new List<bool>();
        toggle.CheckedChanged += heard.Add;
        var ui = Show(toggle);

        ui.Click(toggle);
        ui.Click(toggle);

        Assert.Equal(checkedAfterTwoClicks, toggle.IsChecked);
        // With uncheck allowed the two clicks report true then false; without it the second click
        // changes nothing and raises no event, so only true is heard.
        Assert.Equal(allowUncheck ? new[] { true, false } : new[] { true }, heard);
    }

    [Fact]
    public void CheckBox_ClickChecksAMixedBox_SpaceToggles_AndTheCallbackHearsBools()
    {
        var heard = new List<bool>();
        // Passing null as the initial state starts the box mixed, and the first click must turn
        // that into checked rather than unchecked.
        var box = new CheckBox("Hidden files", null, heard.Add);
        var ui = Show(box);

        ui.Click(box);
        Assert.True(box.IsChecked);
        // Space reaches the box only because the earlier click focused it.
        ui.Key(ShadowKey.Space);
        ui.Frame();

        Assert.False(box.IsChecked);
        Assert.Equal([true, false], heard);
    }

    [Fact]
    public void RadioButton_GroupSpansPanels_OtherGroupsStay_AndAClickNeverClears()
    {
        var all = new RadioButton("All", true) { GroupName = "range" };
        var some = new RadioButton("Some", false) { GroupName = "range" };
        var other = new RadioButton("Other", true) { GroupName = "sides" };
        var row = new StackPanel(Orientation.Horizontal);
        row.Items.Add(some);
        // some sits in a nested row, so the range group must be found across panels; other belongs
        // to another group and must stay checked.
        var ui = Show(all, row, other);

        ui.Click(some);
        // Clicking the already checked button again must leave it checked.
        ui.Click(some);

        Assert.Equal((false, true, true), (all.IsChecked, some.IsChecked, other.IsChecked));
    }

    [Fact]
    public void TabView_ArrowKeysMoveThroughThePages()
    {
        var tabs = new TabView();
        tabs.Add(new TabPage("General", new Label("first")));
        tabs.Add(new TabPage("Advanced", new Label("second")));
        var ui = Show(tabs);
        // Arrow keys act only on the focused widget, so the tab view is focused first.
        ui.Screen.Focus(tabs, ui.App.Context);

        ui.Key(ShadowKey.Right);
        Assert.Equal(1, tabs.SelectedIndex);
        // A second Right on the last page stays at index 1 and does not wrap.
        ui.Key(ShadowKey.Right);
        Assert.Equal(1, tabs.SelectedIndex);
        ui.Key(ShadowKey.Home);

        Assert.Equal(0, tabs.SelectedIndex);
        Assert.True(ui.Find<Label>(l => l.Text == "first").IsEffectivelyVisible);
    }

    [Fact]
    public async Task Dialog_CanCloseKeepsItOpenUntilItAllows()
    {
        var ui = Show(new Label("behind"));
        var asked = new List<DialogResult>();
        var dialog = new Dialog("Print", new Label("body")).WithButtons(DialogButton.Ok("Print"), DialogButton.Cancel());
        // The first ask returns false because the count is 1, and the second returns true, so
        // closing succeeds on the second click.
        dialog.CanClose = result => { asked.Add(result); return asked.Count > 1; };
        ui.Screen.OpenOverlay(dialog);
        ui.Frame();
        var print = ui.Find<Button>(b => b.Text == "Print");

        ui.Click(print);
        // A refused close leaves the completion pending and the overlay open.
        Assert.False(dialog.Completion.IsCompleted);
        Assert.Contains(dialog, ui.Screen.Overlays);

        ui.Click(print);
        Assert.Equal([DialogResult.Ok, DialogResult.Ok], asked);
        Assert.True(dialog.Completion.IsCompleted);
        Assert.Equal(DialogResult.Ok, await dialog.Completion);
        Assert.DoesNotContain(dialog, ui.Screen.Overlays);
    }

    [Theory]
    [InlineData(ShadowKey.Enter, DialogResult.Ok)]
    [InlineData(ShadowKey.Escape, DialogResult.Cancel)]
    public async Task Dialog_EnterPressesTheDefaultButton_EscapeCancels(ShadowKey key, DialogResult expected)
    {
        var ui = Show(new Label("behind"));
        // The body's segmented control takes the focus on open and leaves Enter alone.
        var dialog = new Dialog("Question", new SegmentedControl("One", "Two")).WithButtons(DialogButton.Cancel(), DialogButton.Ok());
        ui.Screen.OpenOverlay(dialog);
        ui.Frame();

        ui.Key(key);

        Assert.True(dialog.Completion.IsCompleted);
        Assert.Equal(expected, await dialog.Completion);
    }

    [Fact]
    public void Dialog_SubclassButtonRowReplacesItsBases()
    {
        var ui = Show(new Label("behind"));
        var pages = new[] { new PrintablePage(595, 842, _ => { }) };
        ui.Screen.OpenOverlay(new PrintDialog(new PrintDialogModel { Pages = pages, Printers = new RecordingPrinterService() }));
        ui.Frame();

        // The button row is found as the parent of Cancel.
        var row = (StackPanel)ui.Find<Button>(b => b.Text == "Cancel").Parent!;
        // The print dialog's row holds exactly its own three buttons, with none left over from the
        // base dialog's buttons.
        Assert.Equal(["Print", "Print to file…", "Cancel"], row.Items.OfType<Button>().Select(b => b.Text));
    }

    [Fact]
    public void ContextMenu_KeysSkipHeadersSeparatorsAndDisabledRows()
    {
        var ui = Show(new Label("behind"));
        var ran = new List<string>();
        // The list holds a header, Cut, a separator, Paste disabled and Delete.
        ContextMenu.Show(ui.App.Context, new Vector2(40f, 40f),
            MenuItem.Header("Edit"),
            new MenuItem("Cut", () => ran.Add("cut"), Icon.Cut) { Shortcut = "Ctrl+X" },
            MenuItem.Separator(),
            new MenuItem("Paste", () => ran.Add("paste")) { IsEnabled = false },
            new MenuItem("Delete", () => ran.Add("delete")) { IsDestructive = true });
        ui.Frame();

        ui.Key(ShadowKey.Down);
        ui.Key(ShadowKey.Down);
        // The first Down lands on Cut, and the second skips the separator and the disabled Paste
        // to reach Delete, so Enter runs only delete.
        ui.Key(ShadowKey.Enter);
        ui.Frame();

        Assert.Equal(["delete"], ran);
    }

    [Fact]
    public void FileDialog_HiddenFilesCheckBoxShowsDotFiles_AndRowsShowSizeAndAttributes()
    {
        // Holds a subfolder, a 2048-byte file and a dot file.
        string folder = Directory.CreateTempSubdirectory("shadow-files-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "b.txt"), new byte[2048]);
            File.WriteAllText(Path.Combine(folder, ".secret"), "x");
            var ui = Show(new Label("behind"));
            var dialog = new FileDialog(FileDialogMode.Open, new FileDialogRequest { InitialDirectory = folder });
            ui.Screen.OpenOverlay(dialog);
            ui.Frame();

            // Before hidden files are shown only sub and b.txt are listed; a folder has an empty
            // size and 2048 bytes shows as "2 KB".
            Assert.Equal(["", "2 KB"], dialog.VisibleEntries.Select(e => e.SizeText));
            Assert.Equal(["d----", "-----"], dialog.VisibleEntries.Select(e => e.AttributesText));

            ui.Click(ui.Find<CheckBox>());
            // Checking the only check box adds .secret, which sorts after the folder and before
            // b.txt and is marked hidden.
            Assert.Equal(["sub", ".secret", "b.txt"], dialog.VisibleEntries.Select(e => e.Name));
            Assert.Equal("--h--", dialog.VisibleEntries[1].AttributesText);
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary folder does not outlive the
            // test.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Dropdown_UpAndDownMoveTheHighlightAndEnterChoosesIt()
    {
        var dropdown = new Dropdown("one", "two", "three");
        var ui = Show(dropdown);
        ui.Click(dropdown);
        ui.Frame();

        ui.Key(ShadowKey.Down);
        ui.Key(ShadowKey.Down);
        // Down moves only the highlight: after two presses the list is still open and the
        // selection is still 0.
        ui.Frame();
        Assert.True(dropdown.IsOpen);
        Assert.Equal(0, dropdown.SelectedIndex);

        ui.Key(ShadowKey.Enter);
        ui.Frame();
        Assert.False(dropdown.IsOpen);
        // Enter commits the highlighted index 2 and closes the list.
        Assert.Equal(2, dropdown.SelectedIndex);
    }

    [Fact]
    public void FileDialog_OpenedAgainClosesAgainWithANewResult()
    {
        var folder = Directory.CreateTempSubdirectory("shadowgui").FullName;
        var dialog = new FileDialog(FileDialogMode.Open, new FileDialogRequest { InitialDirectory = folder });
        // The same dialog instance is opened each time the button is clicked.
        var ui = new Headless(context => new Button("Open", () => context.OpenOverlay(dialog)));

        ui.Click(ui.Find<Button>());
        ui.Key(ShadowKey.Escape);
        var first = dialog.Completion;
        ui.Click(ui.Find<Button>());
        ui.Key(ShadowKey.Escape);

        Assert.Empty(ui.Screen.Overlays);
        // Each opening must create a new completion, and closing with Escape yields an empty
        // result.
        Assert.NotSame(first, dialog.Completion);
        Assert.Empty(dialog.Completion.Result);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CrossedLimitsAndIndicesPastTheRowsDoNotThrow()
    {
        // A minimum above every data value, 100 against 10 and 20, must still lay out.
        var chart = new Chart { Kind = ChartKind.Bar, MinimumValue = 100 };
        chart.Add("sales", 10, 20);
        var table = new DataTable<string>();
        table.AddColumn("Name", s => s);
        table.SetRows(["x", "y"]);
        var activated = 0;
        table.RowActivated += _ => activated++;
        var ui = Show(chart, table);
        ui.Frame();

        ui.Click(table);
        // An index past the two rows must neither throw nor activate a row on Enter.
        table.SelectedIndex = 5;
        ui.Key(ShadowKey.Enter);
        var canvas = new DocumentCanvas { MinZoom = 50 };

        Assert.Equal(0, activated);
        // Once MinZoom is 50 the zoom must read 50.
        Assert.Equal(50, canvas.Zoom);
    }

    [Fact]
    public void TextPreview_TheFallbackFontFollowsTheChosenSize()
    {
        var red = new Solverex.Multimedia.Image.ColorElement(255, 0, 0);
        var small = new TextPreview { Sample = "HH", FontSize = 8, TextColor = red };
        var large = new TextPreview { Sample = "HH", FontSize = 24, TextColor = red };
        var ui = Show(small, large);

        int Ink(Widget preview)
        {
            var box = preview.SurfaceBounds;
            var count = 0;
            // Counts strongly red pixels inside the preview's own surface bounds, so the two
            // previews do not count each other's ink.
            for (var y = (int)box.Top; y < (int)box.Bottom; y++)
                for (var x = (int)box.Left; x < (int)box.Right; x++)
                    if (ui.Pixel(new(x, y)) is { Red: > 150, Green: < 100 }) count++;
            return count;
        }

        // Tripling the size from 8 to 24 gives about nine times the ink area; the test asks for
        // more than four times, so a fallback font stuck at one size fails it.
        Assert.True(Ink(large) > 4 * Ink(small));
    }
}
