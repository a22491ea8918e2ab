using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
///     A widget that HOLDS children: it owns them, reports them to the tree, and
///     asks its subclass to place them. The base also does the small bookkeeping every panel needs.
/// </summary>
public abstract class Panel : Widget
{
    private readonly WidgetCollection _children;

    protected Panel() => _children = new WidgetCollection(this);

    public WidgetCollection Items => _children;

    public override IReadOnlyList<Widget> Children => _children;

    /// <summary>
    ///     A <see cref="Widget.Children" />-backed collection: list semantics PLUS adopt/orphan bookkeeping, so
    ///     visuals can be inserted, removed and reordered without rebuilding the panel.
    /// </summary>
    public sealed class WidgetCollection : IList<Widget>, IReadOnlyList<Widget>
    {
        private readonly List<Widget> _items = new();
        private readonly Panel _owner;

        internal WidgetCollection(Panel owner) => _owner = owner;

        public Widget this[int index]
        {
            get => _items[index];
            set
            {
                ArgumentNullException.ThrowIfNull(value);
                // Orphans the old child before adopting the new one. If the same widget is
                // assigned, it is orphaned and then re-adopted.
                _owner.Orphan(_items[index]);
                _items[index] = value;
                _owner.Adopt(value);
                _owner.InvalidateMeasure();
            }
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public void Add(Widget item)
        {
            ArgumentNullException.ThrowIfNull(item);
            _items.Add(item);
            _owner.Adopt(item);
            _owner.InvalidateMeasure();
        }

        public void AddRange(IEnumerable<Widget> items)
        {
            foreach (Widget item in items)
            {
                ArgumentNullException.ThrowIfNull(item);
                _items.Add(item);
                // Items before a null are already added and adopted when the null throws. The
                // owner then skips its remeasure.
                _owner.Adopt(item);
            }

            _owner.InvalidateMeasure();
        }

        public void Insert(int index, Widget item)
        {
            ArgumentNullException.ThrowIfNull(item);
            _items.Insert(index, item);
            _owner.Adopt(item);
            _owner.InvalidateMeasure();
        }

        public bool Remove(Widget item)
        {
            int index = _items.IndexOf(item);
            if (index < 0)
            {
                return false;
            }

            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            Widget removed = _items[index];
            _items.RemoveAt(index);
            _owner.Orphan(removed);
            _owner.InvalidateMeasure();
        }

        public void Clear()
        {
            if (_items.Count == 0)
            {
                return;
            }

            foreach (Widget item in _items)
            {
                _owner.Orphan(item);
            }

            _items.Clear();
            _owner.InvalidateMeasure();
        }

        /// <summary>Replaces the children with exactly <paramref name="items" />.</summary>
        public void Set(IEnumerable<Widget> items)
        {
            // Orphans every current child before adding the new ones, so a widget that appears in
            // both lists is re-adopted cleanly.
            foreach (Widget item in _items)
            {
                _owner.Orphan(item);
            }

            _items.Clear();
            foreach (Widget item in items)
            {
                // A null partway through leaves the children replaced only up to that item, and no
                // remeasure happens.
                ArgumentNullException.ThrowIfNull(item);
                _items.Add(item);
                _owner.Adopt(item);
            }

            _owner.InvalidateMeasure();
        }

        public bool Contains(Widget item) => _items.Contains(item);

        public int IndexOf(Widget item) => _items.IndexOf(item);

        public void CopyTo(Widget[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        /// <summary>
        /// Public struct enumerator, so foreach over Items does not allocate.
        /// </summary>
        public List<Widget>.Enumerator GetEnumerator() => _items.GetEnumerator();

        IEnumerator<Widget> IEnumerable<Widget>.GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => _items.GetEnumerator();
    }

    /// <summary>
    ///     Adds the given children and returns the panel, so panels can be built in one expression.
    /// </summary>
    public Panel With(params Widget[] children)
    {
        foreach (Widget child in children)
        {
            // Goes through Add, so each child is null-checked and adopted, and the panel
            // remeasures once per child.
            _children.Add(child);
        }

        return this;
    }

    /// <summary>Visible children only — hidden ones take no room and draw nothing.</summary>
    protected IEnumerable<Widget> VisibleChildren()
    {
        foreach (Widget child in _children)
        {
            if (child.Visible)
            {
                yield return child;
            }
        }
    }
}
