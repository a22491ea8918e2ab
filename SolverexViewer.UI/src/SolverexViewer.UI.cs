/*
 * Turns a GUIApplication screen description into ShadowGUI widgets, and adds two custom widgets.
 * AppArtwork paints a fixed, scale-aware decorative tile. GraphWidget renders a GraphViewSurface
 * to an image on each draw and forwards pointer, scroll and two-contact pinch input to it in
 * content-local coordinates. GuiAdapter builds the widget tree from application.Screen.Root and
 * records each element–widget pair. After every Invoke or Update frame it copies visibility,
 * enabled state and text from the elements back onto those widgets, and button clicks go through
 * Invoke so they run inside a BeginFrame/EndFrame pair with errors passed to the failed callback.
 */
using Solverex.DvkView.Rendering;
using Solverex.DvkView.Viewing;
using Solverex.GUIApplication;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.ShadowGUI;
using System.Numerics;
namespace SolverexViewer.UI;
public sealed class AppArtwork : Widget
{
    /// <summary>
    /// Fills the available width at a fixed height of 156 units.
    /// </summary>
    protected override SizeF MeasureCore(SizeF available) => new(available.Width, 156);
    protected override void DrawCore(ShadowPainter painter)
    {
        var bounds = ContentBounds; var scale = App?.DisplayScale ?? 1f; painter.FillRoundRect(bounds, new CornerRadius(14*scale), painter.Colors.PrimarySoft);
        // The tile leaves a 28*scale margin but never exceeds 132*scale, and is centred; at scale
        // 1 in 156-high bounds it is min(128, 132) = 128.
        var tileSize = MathF.Min(bounds.Height - 28*scale, 132*scale); var x = bounds.Left + (bounds.Width - tileSize)/2; var y = bounds.Top + (bounds.Height-tileSize)/2;
        painter.FillRoundRect(RectF.FromXYWH(x,y,tileSize,tileSize),new CornerRadius(15*scale),painter.Colors.Primary);
        painter.DrawText("15",RectF.FromXYWH(x+14*scale,y+8*scale,tileSize-28*scale,40*scale),painter.Fonts.Get(28*scale,FontWeight.Normal,FontRole.Ui),painter.Colors.OnPrimary,HorizontalAlignment.Right,VerticalAlignment.Middle,0,true);
        // Lays out a 3-by-4 block inside the tile: the width subtracts a 10 left margin, three 5
        // gaps and a 10 right margin (35), and the height subtracts a 52 top offset, two 4 gaps
        // and a 5 bottom margin (65). For a 128 tile at scale 1 each cell is 23.25 by 21, and the
        // last column uses the accent colour.
        for (var row=0; row<3; row++) for(var column=0; column<4; column++) { var w=(tileSize-35*scale)/4; var h=(tileSize-65*scale)/3; painter.FillRoundRect(RectF.FromXYWH(x+10*scale+column*(w+5*scale),y+52*scale+row*(h+4*scale),w,h),new CornerRadius(3*scale),column==3?painter.Colors.Accent:painter.Colors.OnPrimary); }
        // Corner glyphs: "+" near the top-left and "=" near the bottom-right of the outer bounds.
        painter.DrawText("+",RectF.FromXYWH(bounds.Left+18*scale,bounds.Top+16*scale,30*scale,32*scale),painter.Fonts.Get(25*scale,FontWeight.Normal,FontRole.Ui),painter.Colors.Primary,HorizontalAlignment.Left,VerticalAlignment.Middle,0,true);
        painter.DrawText("=",RectF.FromXYWH(bounds.Right-48*scale,bounds.Bottom-50*scale,30*scale,32*scale),painter.Fonts.Get(25*scale,FontWeight.Normal,FontRole.Ui),painter.Colors.Primary,HorizontalAlignment.Left,VerticalAlignment.Middle,0,true);
    }
}
public sealed class GraphWidget : Widget, System.IDisposable
{
    public GraphWidget(GraphRenderModel model, bool dark) => Surface = new GraphViewSurface(model, dark ? GraphTheme.Dark : GraphTheme.Light);
    public GraphViewSurface Surface { get; }
    public override bool IsInteractive => true; public override bool IsFocusable => true;
    /// <summary>
    /// Takes the full width and at least 240 units of height.
    /// </summary>
    protected override SizeF MeasureCore(SizeF available) => new(available.Width, System.Math.Max(240, available.Height));
    protected override void DrawCore(ShadowPainter painter)
    {
        // Resized on every draw to the current content size, clamped to 1 pixel so empty bounds
        // never give a zero dimension.
        Surface.Resize(System.Math.Max(1,(int)ContentBounds.Width), System.Math.Max(1,(int)ContentBounds.Height));
        // Runs only on the first draw, after the resize, so fitting uses the real size; later
        // draws skip it so user zoom and pan are kept.
        if(!fitted){Surface.ShowBanner=false;Surface.FitToContent();fitted=true;}
        painter.DrawImage(Surface.Render(), ContentBounds);
    }
    /// <summary>
    /// Pointer positions are shifted to be relative to the content area, and every button is
    /// reported as Primary.
    /// </summary>
    public override void OnPointerDown(Vector2 p, Solverex.Graphics.ShadowGUI.PointerButton button, ShadowContext context) { Surface.PointerDown(p.X-ContentBounds.Left,p.Y-ContentBounds.Top,Solverex.DvkView.Viewing.PointerButton.Primary); InvalidateVisual(); }
    public override void OnPointerMove(Vector2 p, ShadowContext context) { Surface.PointerMove(p.X-ContentBounds.Left,p.Y-ContentBounds.Top); InvalidateVisual(); }
    public override void OnPointerUp(Vector2 p, Solverex.Graphics.ShadowGUI.PointerButton button, bool inside, ShadowContext context) { Surface.PointerUp(p.X-ContentBounds.Left,p.Y-ContentBounds.Top,Solverex.DvkView.Viewing.PointerButton.Primary); InvalidateVisual(); }
    /// <summary>
    /// Positive delta zooms in by 1.2, and any other delta, zero included, zooms out by 1/1.2;
    /// returning true consumes the scroll.
    /// </summary>
    public override bool OnScroll(float delta, float horizontal, ShadowContext context) { Surface.ZoomBy(delta>0?1.2f:1/1.2f); InvalidateVisual(); return true; }
    public void Zoom(float factor) { Surface.ZoomBy(factor); InvalidateVisual(); }
    public void Fit() { Surface.FitToContent(); InvalidateVisual(); }
    public override bool Update(float deltaSeconds)
    {
        // Two-finger pinch: keep both contacts on the graph surface and
        // zoom by the ratio of their distance between frames.
        var contacts=App?.Input.Contacts;
        if(contacts!=null&&contacts.Count==2&&SurfaceBounds.Contains(contacts[0].Position)&&SurfaceBounds.Contains(contacts[1].Position))
        {
            var distance=Vector2.Distance(contacts[0].Position,contacts[1].Position);
            // On the first frame of a pinch pinchDistance is still 0, so the distance is only
            // recorded; after that, a spread from 100 to 120 zooms by 1.2.
            if(pinchDistance>1f){Surface.ZoomBy(distance/pinchDistance);InvalidateVisual();}
            pinchDistance=distance;return true;
        }
        // Resetting to 0 makes the next pinch start with a fresh baseline instead of a stale
        // distance.
        pinchDistance=0;return false;
    }
    /// <summary>
    /// Distance between the two contacts in the previous frame, or 0 when no pinch is active.
    /// </summary>
    float pinchDistance;
    bool fitted;
    public void Dispose()=>Surface.Dispose();
}

public sealed class GuiAdapter
{
    readonly GUIApplication application; readonly System.Action<System.Exception> failed;
    /// <summary>
    /// Every element built by Make, paired with its widget, in build order; Sync walks this list.
    /// </summary>
    readonly System.Collections.Generic.List<(ScreenElement Element,Widget? Widget)> bindings;
    public GuiAdapter(GUIApplication application,System.Action<System.Exception> failed){this.application=application;this.failed=failed;bindings=new();}
    public Widget Build()
    {
        // Clearing first keeps widgets from an earlier tree out of later syncs.
        bindings.Clear();
        // Builds the screen when it has never been built (version 0) or when a rebuild was asked
        // for.
        if(application.ScreenVersion==0||application.RebuildRequested)application.RunBuild();
        return Make(application.Screen.Root);
    }
    public void Invoke(System.Action action)
    {
        // The action runs as a frame with zero elapsed time, and Sync then shows its model
        // changes; EndFrame runs even when the action throws.
        try{application.BeginFrame(0);action();Sync();}
        catch(System.Exception error){failed(error);}
        finally{application.EndFrame();}
    }
    public void Update(float seconds)
    {
        // Seconds are turned into milliseconds for both the frame and the update.
        try{application.BeginFrame(seconds*1000);application.RunUpdate(seconds*1000);Sync();}
        catch(System.Exception error){failed(error);}
        finally{application.EndFrame();}
    }
    Widget Make(ScreenElement element)
    {
        Widget built;
        switch(element.Kind)
        {
        case ElementKind.Row:case ElementKind.Column:
            var stack=new StackPanel(element.Kind==ElementKind.Column?Orientation.Vertical:Orientation.Horizontal,0)
            {SpacingInUnits=(float)element.Spacing};
            foreach(var child in element.Children)stack.Items.Add(Make(child));built=stack;break;
        case ElementKind.Grid:
            if(element.Children.Any(c=>c.Placement!=null))
            {
                var columns=System.Math.Max(1,element.Columns);
                // The row count covers the lowest placed span; unplaced children count as one row
                // at the row their reading order gives them.
                var rows=System.Math.Max(1,element.Children.Select((c,i)=>c.Placement is{}p?p.Row+p.RowSpan:i/columns+1).Max());
                // Star rows share a definite height only; in the Run page's unbounded column they
                // would be 0 high, so the grid takes the 240 units its uniform sibling starts at.
                var grid=new Grid{RowSpacingInUnits=(float)element.Spacing,ColumnSpacingInUnits=(float)element.Spacing,HeightInUnits=240};
                grid.Columns(string.Join(',',System.Linq.Enumerable.Repeat("*",columns)));
                grid.Rows(string.Join(',',System.Linq.Enumerable.Repeat("*",rows)));
                for(var i=0;i<element.Children.Count;i++){
                    var child=element.Children[i];
                    // Unplaced children take the reading-order cell for their index, even if a
                    // placed child already covers it.
                    var placement=child.Placement??new GridPlacement(i/columns,i%columns,1,1);
                    grid.Place(Make(child),placement.Row,placement.Column,placement.RowSpan,placement.ColumnSpan);
                }
                built=grid;
            }
            else{
                // With no placed children, a uniform grid wraps the children into the given column
                // count, at least 240 units high.
                var grid=new UniformGrid{Columns=System.Math.Max(1,element.Columns),Spacing=(float)element.Spacing,MinHeightInUnits=240};
                foreach(var child in element.Children)grid.Items.Add(Make(child));built=grid;
            }break;
        case ElementKind.Card:
            // The card stacks an optional heading, then an optional caption, then the children.
            var panel=StackPanel.Vertical(10);
            if(!string.IsNullOrEmpty(element.Text))panel.Items.Add(new Heading(element.Text));
            if(!string.IsNullOrEmpty(element.Subtitle))panel.Items.Add(new Caption(element.Subtitle));
            foreach(var child in element.Children)panel.Items.Add(Make(child));
            built=new Card(panel) {PaddingInUnits=new Thickness(16)};break;
        case ElementKind.Label:
            // Roles without a mapping fall back to body text; Display labels reserve 90 units of
            // height and all others 24.
            built=new Label(element.Text,element.Role switch{LabelRole.Display=>TextScale.Display,LabelRole.Title=>TextScale.Title,LabelRole.Subtitle=>TextScale.Subtitle,LabelRole.Caption=>TextScale.Caption,_=>TextScale.Body}){Overflow=TextOverflow.Wrap,TextAlignment=element.Alignment==TextAlignment.Center?HorizontalAlignment.Center:element.Alignment==TextAlignment.Right?HorizontalAlignment.Right:HorizontalAlignment.Left,MinHeightInUnits=element.Role==LabelRole.Display?90:24};break;
        case ElementKind.Button:
            // The click reports Intent, or the button text when there is none, and runs inside
            // Invoke.
            built=new Button(element.Text,()=>Invoke(()=>application.ReportClick(element.Intent??element.Text))){MinHeightInUnits=52,Height=float.NaN,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch,Size=ControlSize.Large,Variant=element.Button==ButtonKind.Primary?ButtonVariant.Primary:element.Button==ButtonKind.Danger?ButtonVariant.Danger:ButtonVariant.Default};break;
        case ElementKind.TextBox:
            var input=new TextBox(element.Text){Placeholder=element.Placeholder??"",MinHeightInUnits=48};
            // User edits are written into both Text and HostText, so the next SyncOne finds them
            // equal and leaves the box alone.
            input.TextChanged+=v=>{element.Text=v;element.HostText=v;};built=input;break;
        case ElementKind.Divider:
            built=new Separator();break;
        default:
            // Any other kind becomes an empty 8-unit spacer.
            built=new Label(""){MinHeightInUnits=8};break;
        }
        built.Name=element.Name;
        built.Weight=(float)element.Stretch;
        // NaN marks an unset size; Width sets only a maximum width.
        if(!double.IsNaN(element.Height))built.HeightInUnits=(float)element.Height;
        if(!double.IsNaN(element.Width))built.MaxWidthInUnits=(float)element.Width;
        if(!double.IsNaN(element.Padding))built.PaddingInUnits=new Thickness((float)element.Padding);
        bindings.Add((element,built));
        // Syncing right away gives the new widget the element's current visibility, enabled state
        // and text.
        SyncOne(element,built);
        return built;
    }
    /// <summary>
    /// Make adds only non-null widgets, so the null-forgiving operator holds here.
    /// </summary>
    void Sync(){foreach(var binding in bindings)SyncOne(binding.Element,binding.Widget!);}
    static void SyncOne(ScreenElement element,Widget widget){
        widget.Visible=element.Visible;
        widget.Enabled=element.Enabled;
        if(widget is Label label)label.Text=element.Text;
        if(widget is Button button)button.Text=element.Text;
        // Text is assigned only when it differs, so a value that has not changed is not rewritten
        // on every frame.
        if(widget is TextBox textBox&&textBox.Text!=element.Text)textBox.Text=element.Text;
    }
}
