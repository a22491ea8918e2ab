/*
 * Headless drives ShadowApplication the way a host does. It builds a screen from a callback and
 * turns clicks, keys and text into posted input events. After each post it runs a 1/60 s frame so
 * the events take effect. Lookups walk the screen's root and its widget overlays, the accessible
 * tree, or the framebuffer.
 */
using System.Numerics;
using Solverex.Graphics.ShadowGUI;

namespace Solverex.Tests.ShadowGUI;

/// <summary>Drives a ShadowApplication the way a host does: post events, run frames.</summary>
internal sealed class Headless
{
    public ShadowApplication App { get; }

    public Headless(Func<ShadowContext, Widget> build, int width = 800, int height = 600)
    {
        App = new ShadowApplication(width, height) { ContinueOnFailure = false };
        App.Show(new SimpleScreen(build));
        // One frame runs at construction so widgets have bounds before a test reads them.
        Frame();
    }

    public Screen Screen => App.Screens.Current!;

    public FrameResult Frame() => App.RunFrame(1 / 60f);

    /// <summary>
    /// All events passed in one call are handled in the same frame.
    /// </summary>
    public void Post(params InputEvent[] events)
    {
        foreach (var e in events)
            App.PostEvent(e);
        Frame();
    }

    public void Click(Widget widget, PointerButton button = PointerButton.Left) => Click(widget.SurfaceBounds.Center, button);

    public void Click(Vector2 at, PointerButton button = PointerButton.Left)
    {
        // Move, press and release each get their own frame, and one more frame follows the
        // release.
        Post(new InputEvent.PointerMoved(at));
        Post(new InputEvent.PointerPressed(at, button));
        Post(new InputEvent.PointerReleased(at, button));
        Frame();
    }

    public void Key(ShadowKey key, KeyModifiers modifiers = KeyModifiers.None)
    {
        Post(new InputEvent.KeyPressed(key, modifiers));
        Post(new InputEvent.KeyReleased(key, modifiers));
    }

    public void Type(string text) => Post(new InputEvent.TextEntered(text));

    /// <summary>
    /// Returns the first match in AllWidgets order, and First throws when nothing matches.
    /// </summary>
    public T Find<T>(Func<T, bool>? match = null) where T : Widget =>
        AllWidgets().OfType<T>().First(w => match?.Invoke(w) ?? true);

    public IEnumerable<Widget> AllWidgets()
    {
        // Screen.Root comes first, then each widget overlay's content in overlay order, and null
        // roots are skipped.
        var roots = new List<Widget?> { Screen.Root };
        roots.AddRange(Screen.Overlays.OfType<WidgetOverlay>().Select(o => o.Content));
        return roots.Where(r => r is not null).SelectMany(r => r!.SelfAndDescendants());
    }

    /// <summary>The accessible node named <paramref name="name"/>, overlays included.</summary>
    public AccessibleNode Node(string name) =>
        App.AccessibleTree().SelectMany(n => n.SelfAndDescendants()).First(n => n.Name == name);

    /// <summary>
    /// Coordinates are truncated to whole pixels, with Y picking the row and X the column.
    /// </summary>
    public Solverex.Multimedia.Image.ColorElement Pixel(Vector2 at) =>
        App.Framebuffer.GetRowReadOnlySpan((int)at.Y)[(int)at.X];
}
