using System.Numerics;
using System.Runtime;
using System.Text;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>What a widget is, to a person who cannot see it.</summary>
/// <remarks>
/// <para>
/// ShadowGUI serves more than one audience. Almost everything in the framework is <i>designed</i>
/// — themes, transitions, motion, severity colours — and designed-for-sight. Accessibility is the
/// honest exception: it is the only part of the toolkit that can be deployed to a user whose
/// <i>primary interface</i> is a screen reader, and the only part that can serve the automation
/// that drives it (UI tests, a remote debugging client, an agent operating the application).
/// </para>
/// <para>
/// This is deliberately modelled on the <b><c>Semantics</c> tree of the platform this toolkit
/// descends from</b> rather than on a web-accessibility API: every widget already <i>is</i> a node
/// with a stable place in the tree, so describing it costs nothing to the widget and the tree can
/// always be regenerated from live state rather than maintained as a parallel structure that
/// drifts. The role, label and value travel with the widget's own code; there is no mapping table
/// that has to be remembered to be kept correct.
/// </para>
/// <para>
/// Coordinates are in the <i>surface</i> space, so a node can be located against the same space
/// <see cref="Widget.HitTest"/> and <see cref="ShadowApplication.Diagnostics"/> use.
/// </para>
/// </remarks>
public sealed record AccessibleNode
{
    public AccessibleNode(
        AccessibleRole Role, string? Name, string? Value, AccessibleState State,
        RectF Bounds, string TypeName, string? WidgetName,
        IReadOnlyList<AccessibleNode> Children)
    { this.Role = Role; this.Name = Name; this.Value = Value; this.State = State;
      this.Bounds = Bounds; this.TypeName = TypeName; this.WidgetName = WidgetName; this.Children = Children; }

    /// <summary>
    /// Used by the record's `with` expressions. Every property must be copied here, or a `with`
    /// would silently reset the one left out.
    /// </summary>
    /// <summary>A node from only the parts a caller has; <paramref name="widgetType"/> is the <see cref="TypeName"/>.</summary>
    public AccessibleNode(
        AccessibleRole role, string? name = null, string? value = null, AccessibleState state = AccessibleState.None,
        RectF bounds = default, string widgetType = "", string? widgetName = null,
        IReadOnlyList<AccessibleNode>? children = null, string? hint = null)
        : this(role, name, value, state, bounds, widgetType, widgetName, children ?? Array.Empty<AccessibleNode>())
    { Hint = hint; }

    private AccessibleNode(AccessibleNode original) { Role = original.Role; Name = original.Name; Value = original.Value; State = original.State; Bounds = original.Bounds; TypeName = original.TypeName; WidgetName = original.WidgetName; Children = original.Children; Hint = original.Hint; }


    public AccessibleRole Role { get; init; }
    public string? Name { get; init; }
    public string? Value { get; init; }
    public AccessibleState State { get; init; }

    /// <summary>The widget's absolute bounds, surface-relative.</summary>
    public RectF Bounds { get; init; }

    /// <summary>The concrete widget type — useful to a remote session, which cannot reflect.</summary>
    public string TypeName { get; init; }
    public string? WidgetName { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two nodes built from identical but
    /// separate child lists are not equal.
    /// </summary>
    public IReadOnlyList<AccessibleNode> Children { get; init; }

    /// <summary>Extra words for the node, such as a menu item's shortcut and tooltip.</summary>
    public string? Hint { get; init; }

    public void Deconstruct(
        out AccessibleRole Role, out string? Name, out string? Value, out AccessibleState State,
        out RectF Bounds, out string TypeName, out string? WidgetName,
        out IReadOnlyList<AccessibleNode> Children)
    { Role = this.Role; Name = this.Name; Value = this.Value; State = this.State;
      Bounds = this.Bounds; TypeName = this.TypeName; WidgetName = this.WidgetName; Children = this.Children; }

    /// <summary>This node and every node beneath it in pre-order.</summary>
    public IEnumerable<AccessibleNode> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in Children)
            foreach (var node in child.SelfAndDescendants())
                yield return node;
    }

    /// <summary>The node alone, rendered the way <see cref="Accessibility.Dump(Widget)"/> renders it.</summary>
    public string Describe()
    {
        var text = new StringBuilder();
        text.Append(Role);
        // An empty name is treated like a missing one. An empty value is still printed, as `= ""`,
        // because only null hides the value.
        if (!string.IsNullOrEmpty(Name)) text.Append($" \"{Name}\"");
        if (Value is not null) text.Append($" = \"{Value}\"");
        // A flags value such as `Focused, Selected` prints as `[Focused|Selected]`. This keeps
        // each state inside one bracketed token.
        if (State != AccessibleState.None) text.Append($" [{State.ToString().Replace(", ", "|")}]");
        return text.ToString();
    }

    /// <summary>
    /// Keeps debugger views and string interpolation identical to the dump line for this node.
    /// </summary>
    public override string ToString() => Describe();
}
