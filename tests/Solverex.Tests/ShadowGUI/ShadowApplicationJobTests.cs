/*
 * Each main job of the ShadowGUI toolkit is run end to end through Headless. A test builds a
 * widget tree and posts pointer, key, text, scroll, drag or file-drop events. It then checks the
 * resulting state, overlays or framebuffer pixels. Widgets in the tree are found with Find, while
 * menu entries, tab headers and list rows are clicked at the centre of their accessible nodes'
 * bounds. Dialog tests open an overlay from a button's action and read the dialog's Completion or
 * Settings afterwards.
 */
using System.Numerics;
using Solverex.Graphics.ShadowGUI;
using Solverex.Graphics.ShadowGUI.Printing;

namespace Solverex.Tests.ShadowGUI;

/// <summary>One test per job of the toolkit, driven headless the way a host drives it.</summary>
public class ShadowApplicationJobTests
{
    [Fact]
    public void ClickingAButtonRunsItsAction()
    {
        var clicks = 0;
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { new Button("OK", () => clicks++) } });

        // One full press and release over the button runs its action once.
        ui.Click(ui.Find<Button>());

        Assert.Equal(1, clicks);
    }

    [Fact]
    public void TypingIntoAClickedTextBoxEditsItsText()
    {
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { new TextBox("") } });
        var box = ui.Find<TextBox>();

        // Clicking focuses the box, so typed text goes to it. Backspace then removes the last
        // character, turning "hello" into "hell".
        ui.Click(box);
        ui.Type("hello");
        ui.Key(ShadowKey.Backspace);

        Assert.Equal("hell", box.Text);
    }

    [Fact]
    public void TabAndShiftTabCycleFocusThroughTheControls()
    {
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { new Button("One"), new TextBox(""), new Button("Three") } });
        // The focusable controls in tree order, which is the order Tab is expected to follow.
        var order = ui.AllWidgets().Where(w => w is Button or TextBox).ToArray();

        // The first Tab focuses order[0]. After order[2], Tab wraps to order[0], and Shift+Tab
        // from order[0] wraps back to order[2].
        ui.Key(ShadowKey.Tab);
        Assert.Same(order[0], ui.Screen.Focused);
        ui.Key(ShadowKey.Tab);
        ui.Key(ShadowKey.Tab);
        Assert.Same(order[2], ui.Screen.Focused);
        ui.Key(ShadowKey.Tab);
        Assert.Same(order[0], ui.Screen.Focused);
        ui.Key(ShadowKey.Tab, KeyModifiers.Shift);
        Assert.Same(order[2], ui.Screen.Focused);
    }

    [Fact]
    public void CheckBoxTogglesAndRadioButtonsExcludeEachOther()
    {
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical)
        {
            Items =
            {
                new CheckBox("Border", false),
                new RadioButton("All", true) { GroupName = "range" },
                new RadioButton("Odd", false) { GroupName = "range" },
            }
        });
        var check = ui.Find<CheckBox>();
        var radios = ui.AllWidgets().OfType<RadioButton>().ToArray();

        ui.Click(check);
        // The two radio buttons share the GroupName "range", so checking Odd unchecks All.
        ui.Click(radios[1]);

        Assert.True(check.IsChecked);
        Assert.False(radios[0].IsChecked);
        Assert.True(radios[1].IsChecked);
    }

    [Fact]
    public void MenuBarOpensAMenuWhoseItemRunsItsAction()
    {
        var opened = false;
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { new MenuBar().Add("File", new MenuItem("Open", () => opened = true)) } });

        // Menu entries are located by accessible name. Choosing Open runs its action and leaves no
        // overlay open.
        ui.Click(ui.Node("File").Bounds.Center);
        ui.Click(ui.Node("Open").Bounds.Center);

        Assert.True(opened);
        Assert.Empty(ui.Screen.Overlays);
    }

    [Fact]
    public void RightClickOpensTheContextMenuOfTheWidgetUnderThePointer()
    {
        var chosen = "";
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical)
        {
            Items =
            {
                new Label("Target")
                {
                    Height = 40,
                    ContextMenuRequested = (at, context) =>
                    {
                        // The handler opens a context menu at the pointer position it receives and
                        // returns true.
                        ContextMenu.Show(context, at, new MenuItem("Copy", () => chosen = "copy"), new MenuItem("Paste", () => chosen = "paste"));
                        return true;
                    },
                },
            }
        });

        // A right click at the label's centre reaches its ContextMenuRequested handler. The menu
        // entries are then clicked through the accessible tree.
        ui.Click(ui.Find<Label>().SurfaceBounds.Center, PointerButton.Right);
        ui.Click(ui.Node("Paste").Bounds.Center);

        Assert.Equal("paste", chosen);
    }

    [Fact]
    public void DialogButtonCompletesTheDialogWithItsResult()
    {
        Dialog? dialog = null;
        var ui = new Headless(context => new Button("Ask", () =>
        {
            // The dialog is built inside the button action, so it opens as an overlay in response
            // to the click.
            dialog = new Dialog("Delete?", new Label("Really?")).WithButtons(DialogButton.Ok("Delete"), DialogButton.Cancel("Keep"));
            context.OpenOverlay(dialog);
        }));

        ui.Click(ui.Find<Button>(b => b.Text == "Ask"));
        // Keep is the Cancel button, so clicking it completes the dialog with DialogResult.Cancel
        // and removes its overlay.
        ui.Click(ui.Find<Button>(b => b.Text == "Keep"));

        Assert.True(dialog!.Completion.IsCompleted);
        Assert.Equal(DialogResult.Cancel, dialog.Completion.Result);
        Assert.Empty(ui.Screen.Overlays);
    }

    [Fact]
    public void ClickingATabShowsItsPage()
    {
        var ui = new Headless(_ =>
        {
            var tabs = new TabView();
            tabs.Add(new TabPage("General", new Label("general page")));
            tabs.Add(new TabPage("Advanced", new Label("advanced page")));
            return tabs;
        });

        // Clicking the Advanced header selects index 1, shows its page and hides the General page.
        ui.Click(ui.Node("Advanced").Bounds.Center);

        Assert.Equal(1, ui.Find<TabView>().SelectedIndex);
        Assert.True(ui.Find<Label>(l => l.Text == "advanced page").IsEffectivelyVisible);
        Assert.False(ui.Find<Label>(l => l.Text == "general page").IsEffectivelyVisible);
    }

    [Fact]
    public void ClickingARowSelectsItInListTreeAndTable()
    {
        var tree = new TreeView<string>();
        tree.AddRoot(new TreeNode<string>("a", "Alpha"));
        tree.AddRoot(new TreeNode<string>("b", "Beta"));
        var table = new DataTable<string>();
        table.AddColumn("Name", s => s);
        table.SetRows(["x", "y", "z"]);
        var ui = new Headless(_ => new StackPanel(Orientation.Horizontal) { Items = { new ListBox("one", "two", "three"), tree, table } });

        // The ListBox row "two" is clicked through its accessible node, which selects index 1.
        ui.Click(ui.Node("two").Bounds.Center);
        var treeRow = tree.ContentBounds;
        // 1.5 row heights below the top lands in the middle of the second tree row, Beta.
        ui.Click(new Vector2(treeRow.Left + 30, treeRow.Top + tree.EffectiveRowHeight * 1.5f));
        var body = table.ContentBounds;
        // Below the header, 2.5 row heights reaches the middle of the third data row, "z" at index
        // 2.
        ui.Click(new Vector2(body.Left + 20, body.Top + table.EffectiveHeaderHeight + table.EffectiveRowHeight * 2.5f));

        Assert.Equal(1, ui.Find<ListBox>().SelectedIndex);
        Assert.Equal("b", tree.SelectedNode?.Value);
        Assert.Equal(2, table.SelectedIndex);
    }

    [Fact]
    public void WheelOverAScrollViewScrollsItsContent()
    {
        // A 3000-pixel label inside a 600-pixel-high surface leaves room to scroll.
        var ui = new Headless(_ => new ScrollView(new StackPanel(Orientation.Vertical) { Items = { new Label("tall") { Height = 3000 } } }));
        var view = ui.Find<ScrollView>();
        var at = view.SurfaceBounds.Center;

        ui.Post(new InputEvent.PointerMoved(at));
        // A wheel delta of −3 over the view is expected to raise Offset.Y. Sixty more frames run
        // before the offset is read.
        ui.Post(new InputEvent.Scrolled(at, 0, -3));
        for (var i = 0; i < 60; i++) ui.Frame();

        Assert.True(view.Offset.Y > 0);
    }

    [Fact]
    public void FileDialogListsTheFolderItOpensOn()
    {
        // The fresh temporary folder holds one file and one subfolder, and the listing should show
        // the folder before the file.
        var folder = Directory.CreateTempSubdirectory("shadowgui").FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        FileDialog? dialog = null;
        var ui = new Headless(context => new Button("Open", () =>
        {
            dialog = new FileDialog(FileDialogMode.Open, new FileDialogRequest { InitialDirectory = folder });
            context.OpenOverlay(dialog);
        }));

        ui.Click(ui.Find<Button>());
        ui.Frame();

        Assert.Equal(["sub", "notes.txt"], dialog!.VisibleEntries.Select(e => e.Name));
    }

    [Fact]
    public void PrintDialogConfirmsWithTheChosenPageRange()
    {
        // Enumerable.Repeat supplies the same PrintablePage instance five times, and its draw
        // callback does nothing.
        var pages = Enumerable.Repeat(new PrintablePage(595, 842, _ => { }), 5).ToArray();
        PrintDialog? dialog = null;
        // The surface is 1200×900 instead of the default 800×600.
        var ui = new Headless(context => new Button("Print…", () =>
        {
            dialog = new PrintDialog(new PrintDialogModel { Pages = pages, Printers = new RecordingPrinterService() });
            context.OpenOverlay(dialog);
        }), 1200, 900);

        ui.Click(ui.Find<Button>());
        // Fields are found by the names PrintDialog exposes. The test chooses the page-range
        // option, focuses the range box and types 2-3, and then Print completes with Ok and keeps
        // the range text.
        ui.Click(ui.Find<RadioButton>(r => r.Name == PrintDialog.RangePagesFieldName));
        ui.Click(ui.Find<TextBox>(t => t.Name == PrintDialog.RangeFieldName));
        ui.Type("2-3");
        ui.Click(ui.Find<Button>(b => b.Text == "Print"));

        Assert.Equal(DialogResult.Ok, dialog!.Completion.Result);
        Assert.Equal("2-3", dialog.Settings.PageRange);
    }

    [Fact]
    public void PrintDialogOddPagesPrintsTheOddPages()
    {
        var pages = Enumerable.Repeat(new PrintablePage(595, 842, _ => { }), 5).ToArray();
        var dialog = new PrintDialog(new PrintDialogModel { Pages = pages, Printers = new RecordingPrinterService() });
        var ui = new Headless(context => new Button("Print…", () => context.OpenOverlay(dialog)), 1200, 900);

        ui.Click(ui.Find<Button>());
        // The Include dropdown is set directly rather than by clicks, and index 1 is expected to
        // select the odd subset.
        ui.Find<Dropdown<string>>(d => d.Name == PrintDialog.IncludeFieldName).SelectedIndex = 1;
        ui.Click(ui.Find<Button>(b => b.Text == "Print"));

        Assert.Equal(PageSubset.Odd, dialog.Settings.Subset);
        // SelectPages returns zero-based indices, so the odd pages 1, 3 and 5 of five are 0, 2 and
        // 4.
        Assert.Equal(new[] { 0, 2, 4 }, dialog.Settings.SelectPages(pages.Length));
    }

    [Fact]
    public void ChartPaintsItsSeriesInThePaletteColour()
    {
        var ui = new Headless(_ =>
        {
            // A bar chart with one series of three equal values.
            var chart = new Chart { Kind = ChartKind.Bar };
            chart.Add("sales", 10, 10, 10);
            return chart;
        });
        // Series 0's palette colour, the one the bars are expected to be painted in.
        var series = ui.App.Theme.Colors.Series(0);
        var bounds = ui.Find<Chart>().SurfaceBounds;

        var painted = 0;
        // Every second pixel in both directions over the chart's bounds is sampled, and exact
        // matches with the series colour are counted. More than 100 matches means the bars were
        // painted.
        for (var y = (int)bounds.Top; y < (int)bounds.Bottom; y += 2)
            for (var x = (int)bounds.Left; x < (int)bounds.Right; x += 2)
                if (ui.Pixel(new Vector2(x, y)) == series) painted++;

        Assert.True(painted > 100);
    }

    [Fact]
    public void ScreenShortcutFiresOnItsChord()
    {
        var saved = 0;
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { new Button("x") } });
        // Ctrl+S fires the shortcut, and the plain S afterwards does not, so the count stays at 1.
        ui.Screen.Accelerators.Register(new KeyStroke(ShadowKey.S, KeyModifiers.Control), "save", _ => saved++);

        ui.Key(ShadowKey.S, KeyModifiers.Control);
        ui.Key(ShadowKey.S);

        Assert.Equal(1, saved);
    }

    [Fact]
    public void DraggingFromOneWidgetDropsOnAnother()
    {
        object? received = null;
        // The target accepts a copy and records the dragged text.
        var target = new Label("target") { Height = 100, DragOver = _ => DragEffects.Copy, Dropped = drag => { received = drag.Data.Text; return true; } };
        var source = new DragSource();
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical) { Items = { source, target } });
        var from = source.SurfaceBounds.Center;
        var to = target.SurfaceBounds.Center;

        // The test presses on the source and moves 20 pixels so DragSource passes the threshold
        // and begins the drag. It then moves over the target and releases to drop.
        ui.Post(new InputEvent.PointerMoved(from));
        ui.Post(new InputEvent.PointerPressed(from, PointerButton.Left));
        ui.Post(new InputEvent.PointerMoved(from + new Vector2(0, 20)));
        ui.Post(new InputEvent.PointerMoved(to));
        ui.Post(new InputEvent.PointerReleased(to, PointerButton.Left));

        Assert.Equal("payload", received);
    }

    [Fact]
    public void FilesDroppedOnTheWindowReachTheWidgetUnderThem()
    {
        string[]? dropped = null;
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical)
        {
            Items = { new Label("drop here") { Height = 100, FilesDropped = (paths, _, _) => { dropped = paths; return true; } } }
        });

        var label = ui.Find<Label>();

        // Hovering files over the label marks it as a drop target. Dropping them delivers the
        // paths and clears the mark.
        ui.Post(new InputEvent.FilesDragOver(label.SurfaceBounds.Center, ["/tmp/a.png"]));
        Assert.True(label.IsDropTarget);
        ui.Post(new InputEvent.FilesDropped(label.SurfaceBounds.Center, ["/tmp/a.png"]));

        Assert.Equal(["/tmp/a.png"], dropped);
        Assert.False(label.IsDropTarget);
    }

    [Fact]
    public void SwitchingTheThemeRepaintsWithTheNewPalette()
    {
        var ui = new Headless(_ => new StackPanel(Orientation.Vertical));
        var corner = new Vector2(5, 5);
        // An empty panel leaves the corner showing the Skylight theme's background.
        Assert.Equal(Theme.Skylight().Colors.AppBackground, ui.Pixel(corner));

        // Assigning a new theme and running one frame repaints with the new background.
        ui.App.Theme = Theme.SkylightDark();
        ui.Frame();

        Assert.Equal(Theme.SkylightDark().Colors.AppBackground, ui.Pixel(corner));
    }

    /// <summary>Starts a drag once the press has moved past the threshold, as a list row does.</summary>
    private sealed class DragSource : Control
    {
        private Vector2 _pressedAt;
        private bool _down;

        /// <summary>
        /// A fixed 200×40 size gives the source an area to press in.
        /// </summary>
        protected override Solverex.Graphics.Canvas.Primitives.SizeF MeasureCore(Solverex.Graphics.Canvas.Primitives.SizeF available) => new(200, 40);

        /// <summary>
        /// Any button arms a drag and records where the press happened.
        /// </summary>
        public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context) { _pressedAt = point; _down = true; }

        public override void OnPointerMove(Vector2 point, ShadowContext context)
        {
            // _down is cleared before BeginDrag, so one press starts at most one drag.
            if (!_down || !context.DragThresholdPassed(_pressedAt)) return;
            _down = false;
            context.BeginDrag(this, new DragData { Text = "payload" });
        }
    }
}
