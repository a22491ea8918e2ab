using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>Walks the materialised tree and describes what is there.</summary>
/// <remarks>
/// The choice to describe what exists rather than keep a mapping table is the framework's own, and
/// it has two consequences for accessibility specifically. Nothing has to be remembered to be
/// annotated, because the role, label and value are part of the widget's own code — a new
/// <see cref="ProgressIndicator"/> is exposed the instant it exists, and <see cref="Dump"/> shows
/// it. And a headless rendering target (<see cref="ShadowApplication.Visit(IWidgetVisitor)"/>)
/// produces the identical tree, which is what makes the accessibility output usable by an
/// automated test without ever touching a screen or a reader.
/// </remarks>
public static class Accessibility
{
    /// <summary>
    /// Describes one widget's subtree.
    /// </summary>
    /// <param name="includePresentational">
    /// Keep widgets that describe nothing — containers, labels, any. The default for the <i>walk</i>
    /// is to elide them, because a screen reader announcing a <c>StackLayoutContainer</c> is worse
    /// than announcing nothing; but describing a single widget is the query, not the walk, so it
    /// defaults the other way: asking what <i>is</i> under the pointer deserves an answer even when
    /// that answer is "a container".
    /// </param>
    public static AccessibleNode? Describe(Widget? root, bool includePresentational = false)
    {
        // A hidden or folded root has no subtree to describe. This returns null rather than an
        // empty node, the same answer `Collect` gives for a hidden child.
        if (root is null || !root.Visible || root.IsFoldedAway) return null;
        var nodes = new List<AccessibleNode>();
        Collect(root, includePresentational, nodes);
        // When the root itself was elided as presentational, its children were hoisted into the
        // list. One surviving node is returned as is. Several are wrapped in a `Group` carrying
        // the root's bounds and identity, so the caller still gets a single node.
        return nodes.Count switch { 0 => null, 1 => nodes[0],
            _ => new AccessibleNode(AccessibleRole.Group, null, null, AccessibleState.None,
                root.SurfaceBounds, root.GetType().Name, root.Name, nodes) };
    }

    /// <summary>Describes the whole application, overlays included (a popup is part of what is on screen).</summary>
    public static IReadOnlyList<AccessibleNode> Describe(ShadowApplication application, bool includePresentational = false)
    {
        ArgumentNullException.ThrowIfNull(application);
        var roots = new List<AccessibleNode>();
        var screen = application.Screens.Current;
        // No current screen means nothing on screen: an empty list, not null, so callers can
        // iterate unconditionally.
        if (screen is null) return roots;

        var body = Describe(screen.Root, includePresentational);
        // A screen whose content is entirely hidden or presentational gets no `Window` node. Its
        // overlays are still described below.
        if (body is not null)
            roots.Add(new AccessibleNode(AccessibleRole.Window, screen.Title is { Length: > 0 } title ? title : null, null,
                AccessibleState.None, application.SurfaceBounds, screen.GetType().Name, null, new[] { body }));
        // Overlays are appended after the screen body, so they follow it in the output.
        foreach (var overlay in screen.Overlays)
        {
            // A sub-menu belongs to the menu it hangs off — describing it separately would
            // announce the same items twice, which a screen-reader user has no way to tell apart.
            if (overlay is MenuOverlay { IsSubMenu: true }) continue;
            var node = overlay.Describe(includePresentational);
            if (node is not null) roots.Add(node);
        }
        return roots;
    }

    /// <summary>A plain-text rendering of the whole accessible tree — the headless assertion's equivalent of a screenshot.</summary>
    public static string Dump(ShadowApplication application, bool includePresentational = false)
    {
        var text = new System.Text.StringBuilder();
        // Each root starts at depth 0. The window and each overlay are printed as siblings, not
        // nested.
        foreach (var root in Describe(application, includePresentational)) Write(text, root, 0);
        return text.ToString();
    }

    /// <summary>A plain-text rendering of one subtree.</summary>
    public static string Dump(Widget? root, bool includePresentational = false)
    {
        var text = new System.Text.StringBuilder();
        var node = Describe(root, includePresentational);
        // A hidden, folded or wholly presentational subtree yields an empty string, not a blank
        // line.
        if (node is not null) Write(text, node, 0);
        return text.ToString();
    }

    private static void Write(System.Text.StringBuilder text, AccessibleNode node, int depth)
    {
        // Two spaces per level. A grandchild line starts with four spaces.
        text.Append(' ', depth * 2).AppendLine(node.Describe());
        foreach (var child in node.Children) Write(text, child, depth + 1);
    }

    private static void Collect(Widget widget, bool includePresentational, List<AccessibleNode> into)
    {
        // Describe into a scratch list first: a container whose only descendants are presentational
        // should not itself appear, and that judgement needs the children's answers.
        if (!widget.Visible || widget.IsFoldedAway) return;
        var children = new List<AccessibleNode>();
        // Content the widget describes itself is added before its real child widgets, so it comes
        // first in the output.
        widget.DescribeContent(children);
        // Children are collected before this widget is judged. Their nodes either become this
        // node's children or get hoisted, so a widget is never described before its descendants.
        foreach (var child in widget.Children) Collect(child, includePresentational, children);

        var role = widget.Role;
        var name = widget.AccessibleName;
        var value = widget.AccessibleValue;
        // A widget with no role, name or value is dropped, and its children take its place in the
        // parent's list. The subtree is flattened, not lost. Any single one of role, name or value
        // is enough to keep the node.
        if (!includePresentational && role == AccessibleRole.None && name is null && value is null)
        { into.AddRange(children); return; }

        // `State` does not affect whether a node is kept. A presentational widget is elided even
        // when it carries state.
        into.Add(new AccessibleNode(role, name, value, widget.AccessibleState,
            widget.SurfaceBounds, widget.GetType().Name, widget.Name, children));
    }
}
