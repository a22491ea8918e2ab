using System;
using System.Collections.Generic;
using System.Linq;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Keyboard actions, registered by stroke.
///
/// Matching is EXACT by stroke. Scopes chain: a table is asked first, then each
/// ancestor's, so a child's binding CAN shadow its parent's.
/// </summary>
public sealed class AcceleratorTable
{
    /// <summary>
    /// Keys are normalised strokes, so a lookup must normalise before it reaches this dictionary.
    /// </summary>
    private readonly Dictionary<KeyStroke, Accelerator> _byStroke = new();
    /// <summary>
    /// Keeps registration order for Bindings and Conflicts. Rebind changes a binding's stroke in
    /// place and leaves its position alone.
    /// </summary>
    private readonly List<Accelerator> _order = new();
    /// <summary>
    /// One entry per menu item bound through Bind, so that re-binds and removals can rewrite that
    /// item's label.
    /// </summary>
    private readonly List<(MenuItem item, Accelerator accelerator)> _menuLabels = new();

    private AcceleratorTable? _parent;

    public AcceleratorTable(string name = "", AcceleratorTable? parent = null)
    {
        // An empty name is shown as "unnamed" in messages.
        Name = name.Length > 0 ? name : "unnamed";
        Parent = parent;
    }

    public string Name { get; }

    /// <remarks>
    /// Dispatch and lookup walk ancestors, and none of them counts a visited
    /// node: a cycle would make every lookup hang instead of failing, so one is
    /// refused before it is linked.
    /// </remarks>
    public AcceleratorTable? Parent
    {
        get => _parent;
        set
        {
            // Walks up from the new parent. Meeting this table means linking it would close a
            // loop. A null value always passes.
            for (var chain = value; chain is not null; chain = chain._parent)
            {
                if (ReferenceEquals(chain, this))
                    throw new InvalidOperationException(
                        $"'{Name}' cannot take '{value.Name}' as its parent: '{value.Name}' already " +
                        $"has '{Name}' above it, and a cycle in the chain makes every lookup hang.");
            }
            _parent = value;
        }
    }

    /// <summary>False makes lookups pass this table by.</summary>
    public bool IsEnabled { get; set; } = true;

    public IReadOnlyList<Accelerator> Bindings => _order;

    /// <summary>
    /// Raised whenever a binding is added, removed or re-stroked.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Binds a stroke, refusing one the table already answers to.
    ///
    /// Refusing rather than overwriting is deliberate: in one scope two
    /// bindings on the same stroke are always a mistake, and the last binding
    /// silently winning is how it stays invisible.
    /// </summary>
    public Accelerator Register(Accelerator accelerator)
    {
        ArgumentNullException.ThrowIfNull(accelerator);
        if (_byStroke.TryGetValue(accelerator.Stroke, out var existing))
        {
            throw new InvalidOperationException(
                $"{Name} already binds {accelerator.Label} to '{existing.Id}'; " +
                $"it cannot also bind it to '{accelerator.Id}'. Use a child scope, or Rebind.");
        }

        // Adding to the dictionary and to _order together keeps them holding the same set of
        // bindings.
        _byStroke[accelerator.Stroke] = accelerator;
        _order.Add(accelerator);
        Changed?.Invoke();
        return accelerator;
    }

    /// <summary>A binding registered by stroke, id and action alone.</summary>
    public Accelerator Register(KeyStroke stroke, string id, Action<ShadowContext> action)
        => Register(new Accelerator(stroke, id, action));

    /// <summary>A command — the platform answer — on one key letter.</summary>
    public Accelerator RegisterCommand(ShadowKey key, string id, Action<ShadowContext> action,
        bool shift = false, bool alt = false)
        => Register(Command(key, shift, alt), id, action);

    /// <summary>
    /// The platform's COMMAND stroke — <c>super</c> where the platform uses a
    /// command key, <c>ctrl</c> elsewhere — for a key, optionally shifted or
    /// alternated.
    /// </summary>
    public static KeyStroke Command(ShadowKey key, bool shift = false, bool alt = false)
    {
        var modifiers = Platform.UsesCommandKey ? KeyModifiers.Super : KeyModifiers.Control;
        if (shift) modifiers |= KeyModifiers.Shift;
        if (alt) modifiers |= KeyModifiers.Alt;
        return new KeyStroke(key, modifiers);
    }

    /// <summary>
    /// Binds a stroke unless the table already answers to it, in which case the
    /// binding that holds it is handed back instead.
    /// </summary>
    public bool TryRegister(Accelerator accelerator, out Accelerator? existing)
    {
        ArgumentNullException.ThrowIfNull(accelerator);
        // On failure the binding that already holds the stroke comes back through existing, and
        // nothing is raised or changed.
        if (_byStroke.TryGetValue(accelerator.Stroke, out existing))
            return false;

        // The check above guarantees this Register does not throw for a duplicate.
        Register(accelerator);
        existing = null;
        return true;
    }

    /// <summary>
    /// Every binding in this chain whose stroke a nearer scope already binds.
    /// </summary>
    public IReadOnlyList<AcceleratorConflict> Conflicts()
    {
        var result = new List<AcceleratorConflict>();
        var seen = new Dictionary<KeyStroke, (Accelerator winner, string scope)>();

        // Walks from this table outward and ignores IsEnabled, so disabled scopes still report
        // conflicts. The first scope to claim a stroke is the winner for all farther ones.
        for (var current = this; current is not null; current = current.Parent)
        {
            foreach (var accelerator in current._order)
            {
                // Register refuses duplicate strokes within one table, so any repeat found here
                // comes from a farther scope.
                if (seen.TryGetValue(accelerator.Stroke, out var winner))
                    result.Add(new AcceleratorConflict(
                        accelerator.Stroke, winner.winner, winner.scope,
                        accelerator, current.Name));
                else
                    seen[accelerator.Stroke] = (accelerator, current.Name);
            }
        }
        return result;
    }

    /// <summary>
    /// Removes ONE stroke from this table — the counterpart to
    /// <see cref="Register(KeyStroke, string, Action{ShadowContext})"/>.
    /// </summary>
    public bool Unregister(KeyStroke stroke)
    {
        // Normalised like Register, so unregistering the same chord the caller
        // wrote removes what was registered.
        stroke = Accelerator.Normalize(stroke);
        if (!_byStroke.Remove(stroke, out var removed))
            return false;
        // Removal is by reference. _order keeps the same instance the dictionary held.
        _order.Remove(removed);
        ForgetMenuLabels(removed);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Moves a binding, found by its id, to another stroke.
    ///
    /// Returns the binding that held the stroke before, which is dropped from
    /// the table, or null.
    /// </summary>
    public Accelerator? Rebind(string id, KeyStroke stroke)
    {
        // Matches the first binding with this id in registration order. Later bindings with the
        // same id are never moved.
        var existing = ById(id) ?? throw new InvalidOperationException(
            $"{Name} has no binding called '{id}'.");

        // Normalised so rebinding to the same chord written with a lock key
        // held is recognised as moving nowhere.
        stroke = Accelerator.Normalize(stroke);
        // Moving to the current stroke is a no-op: it returns null and raises no Changed.
        if (existing.Stroke == stroke) return null;

        Accelerator? displaced = null;
        // Whatever already held the target stroke is removed completely, so the stroke ends up
        // with exactly one owner.
        if (_byStroke.TryGetValue(stroke, out displaced))
        {
            _byStroke.Remove(stroke);
            _order.Remove(displaced);
            // The displaced binding no longer dispatches, so its menu item
            // stops advertising it.
            ForgetMenuLabels(displaced);
        }

        // The old key has to be removed before Stroke changes, because afterwards the binding can
        // no longer be found under it.
        _byStroke.Remove(existing.Stroke);
        existing.Stroke = stroke;
        _byStroke[stroke] = existing;
        // Every bound item is rewritten, because the moved binding's label is now different.
        RefreshMenuLabels();
        Changed?.Invoke();
        return displaced;
    }

    /// <summary>Exact-stroke lookup in THIS table only, including a disabled one.</summary>
    public Accelerator? Find(KeyStroke stroke)
        => _byStroke.GetValueOrDefault(Accelerator.Normalize(stroke));

    /// <summary>
    /// Exact-stroke lookup walking the chain, skipping tables that are off.
    ///
    /// The first match wins, so a child's binding shadows its parent's.
    /// </summary>
    public Accelerator? Lookup(KeyStroke stroke)
    {
        for (var current = this; current is not null; current = current.Parent)
        {
            // A disabled table is skipped, but its ancestors are still consulted.
            if (!current.IsEnabled) continue;
            var match = current.Find(stroke);
            if (match is not null) return match;
        }
        return null;
    }

    public Accelerator? ById(string id)
        => _order.FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Wires a menu item to a stroke and writes the stroke BESIDE its text, so
    /// what is advertised is the same binding the dispatcher consults.
    ///
    /// The stroke runs the item's action while the item is enabled.
    /// </summary>
    public Accelerator Bind(MenuItem item, KeyStroke stroke, string? id = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The id falls back to the item's text, so two items with the same text collide in ById.
        // CanExecute reads IsEnabled at dispatch time, so disabling the item stops the stroke
        // without unregistering it.
        var accelerator = Register(new Accelerator(stroke, id ?? item.Text,
            _ => item.Action?.Invoke()) { CanExecute = () => item.IsEnabled });
        _menuLabels.Add((item, accelerator));
        item.Shortcut = accelerator.Label;
        return accelerator;
    }

    /// <summary>
    /// Writes each bound item's current label, because a re-bind may have
    /// MOVED the stroke and the advertised word must follow the dispatched one.
    /// </summary>
    public void RefreshMenuLabels()
    {
        foreach (var (item, accelerator) in _menuLabels)
            item.Shortcut = accelerator.Label;
    }

    /// <summary>
    /// Drops the label the binding advertised, so the item stops writing a
    /// stroke that no longer dispatches.
    /// </summary>
    private void ForgetMenuLabels(Accelerator binding)
    {
        for (int i = _menuLabels.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(_menuLabels[i].accelerator, binding)) continue;
            // An emptied Shortcut means the item shows no stroke.
            _menuLabels[i].item.Shortcut = string.Empty;
            _menuLabels.RemoveAt(i);
        }
    }

    /// <summary>
    /// Dispatches a stroke through this table and its enabled ancestors.
    ///
    /// A binding whose condition is false is not run. When the keyboard is
    /// captured, only strokes that reach text editing fire (see
    /// <see cref="Accelerator.ReachesTextEditing"/>).
    /// </summary>
    public bool Dispatch(KeyStroke stroke, ShadowContext context, bool keyboardCaptured)
    {
        var accelerator = Lookup(stroke);
        if (accelerator is null) return false;
        // Checked before IsAvailable, so CanExecute is never called for a stroke that captured
        // typing would block.
        if (keyboardCaptured && !accelerator.ReachesTextEditing) return false;
        if (!accelerator.IsAvailable) return false;
        accelerator.Action(context);
        return true;
    }

    /// <summary>
    /// Dispatches through the focused widget's table and each ancestor
    /// widget's, then the screen's table.
    /// </summary>
    internal static bool DispatchChain(
        Widget? focused, AcceleratorTable? screenTable,
        KeyStroke stroke, ShadowContext context, bool keyboardCaptured)
    {
        // Each widget's Dispatch also walks that table's own Parent chain. A shared ancestor table
        // can therefore be consulted more than once, and a nearer widget's chain is tried fully
        // before the next widget.
        for (var current = focused; current is not null; current = current.Parent)
        {
            var accelerators = current.Accelerators;
            if (accelerators is null || !accelerators.IsEnabled) continue;
            if (accelerators.Dispatch(stroke, context, keyboardCaptured))
                return true;
        }

        // The screen table comes last, so any focused widget's binding shadows it.
        return screenTable is { IsEnabled: true }
            && screenTable.Dispatch(stroke, context, keyboardCaptured);
    }

    public override string ToString() => $"{Name} ({_order.Count} bindings)";
}
