using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>One node of a hierarchical list: a label with an optional icon, detail line
/// and children, which may be loaded lazily on first expansion.</summary>
public sealed class TreeNode<T>
{
    private List<TreeNode<T>>? _children;
    private bool _loaded;

    public TreeNode(T value, string text)
    {
        Value = value;
        Text = text;
    }

    public T Value { get; set; }
    public string Text { get; set; }
    public Icon Icon { get; set; }

    /// <summary>Expanded-state glyph (e.g. a closed vs open folder).</summary>
    public Icon ExpandedIcon { get; set; }

    public ColorElement? IconColor { get; set; }

    /// <summary>Optional second line under the label, muted (for example a path or date meta).</summary>
    public string Detail { get; set; } = string.Empty;

    /// <summary>When false the item is shown but not interactive.</summary>
    public bool IsEnabled { get; set; } = true;

    public object? Tag { get; set; }

    public TreeNode<T>? Parent { get; internal set; }
    public int Depth
    {
        get
        {
            int depth = 0;
            // Depth is recomputed on every read by walking up to the root, so the cost grows with
            // nesting.
            for (TreeNode<T>? parent = Parent; parent is not null; parent = parent.Parent) depth++;
            return depth;
        }
    }

    /// <summary>Deferred population, invoked on first expansion (and again after
    /// <see cref="Reload"/>).</summary>
    public Func<TreeNode<T>, IEnumerable<TreeNode<T>>>? LoadChildren { get; set; }

    /// <summary>Stable source hints must not enumerate deferred children merely to discover
    /// whether the disclosure row should be usable.</summary>
    public bool HasChildrenHint { get; set; }

    public bool IsExpanded { get; private set; }

    public IReadOnlyList<TreeNode<T>> Children => _children ?? (IReadOnlyList<TreeNode<T>>)Array.Empty<TreeNode<T>>();

    /// <summary>
    /// Once children are loaded, the hint and loader are ignored, so a loader that returned nothing
    /// leaves the node with no children.
    /// </summary>
    public bool HasChildren => (_children is { Count: > 0 }) || (!_loaded && (HasChildrenHint || LoadChildren is not null));

    public TreeNode<T> Add(TreeNode<T> child)
    {
        (_children ??= new List<TreeNode<T>>()).Add(child);
        child.Parent = this;
        // Adding a child by hand marks the node as loaded, so LoadChildren will no longer run for
        // it.
        _loaded = true;
        return child;
    }

    public TreeNode<T> Add(T value, string text, Icon icon = Icon.None)
        => Add(new TreeNode<T>(value, text) { Icon = icon });

    public void Clear()
    {
        // Unlike Reload, the expanded state is kept, and the list is emptied in place rather than
        // dropped.
        _children?.Clear();
        _loaded = false;
    }

    /// <summary>Throw away the loaded children so the next expansion re-invokes
    /// <see cref="LoadChildren"/>. Also collapses, so a refreshed folder reads as untouched.</summary>
    public void Reload()
    {
        _children = null;
        _loaded = false;
        IsExpanded = false;
    }

    internal void SetExpanded(bool expanded)
    {
        if (expanded && !_loaded && LoadChildren is not null)
        {
            // The loader runs only once per load. Its result is materialised, so a lazy sequence
            // is not enumerated again.
            _children = LoadChildren(this).ToList();
            foreach (TreeNode<T> child in _children) child.Parent = this;
            _loaded = true;
        }
        // Expansion sticks only if there is something to show; a load that returns nothing leaves
        // the node collapsed.
        IsExpanded = expanded && HasChildren;
    }

    public void ExpandPath()
    {
        // Only ancestors are expanded, not this node. Each ancestor may trigger its own lazy load.
        for (TreeNode<T>? parent = Parent; parent is not null; parent = parent.Parent) parent.SetExpanded(true);
    }

    public IEnumerable<TreeNode<T>> VisibleDescendants()
    {
        // A collapsed node yields nothing, and only expanded children are recursed into, so the
        // order matches the visible rows depth-first.
        if (!IsExpanded) yield break;
        foreach (TreeNode<T> child in Children)
        {
            yield return child;
            foreach (TreeNode<T> nested in child.VisibleDescendants()) yield return nested;
        }
    }
}
