using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Pairs a regenerated widget tree with its previous pass's, so leaf widgets can carry their
/// retained state (focus, caret, scroll, selection) across the wholesale <c>Clear() + add
/// again</c> a code-built tree does every pass.
///
/// Pairing is structural and name-first: siblings with a <see cref="Widget.Name"/> pair with
/// their old namesake wherever it sits, then remaining unnamed siblings pair by position.
/// Only widgets of the same type are paired; a pair adopts its old counterpart's state and
/// its children are paired in turn.
/// </summary>
internal sealed class WidgetReconciler
{
    /// <summary>
    /// Reference keys so distinct widgets that compare equal map to their own twins.
    /// </summary>
    private readonly Dictionary<Widget, Widget> _paired =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Pairs an old subtree with the structurally matching part of a new one.</summary>
    public void Reconcile(Widget previous, Widget next)
    {
        // A type mismatch stops pairing for the whole subtree, so none of its descendants carry
        // state.
        if (previous.GetType() != next.GetType()) return;
        _paired[previous] = next;
        // A widget reused in both trees is still recorded, but it does not adopt state from
        // itself.
        if (!ReferenceEquals(previous, next)) next.AdoptStateFrom(previous);
        ReconcileChildren(previous, next);
    }

    /// <summary>The new-tree twin of an old widget, or <c>null</c> if it found none.</summary>
    public Widget? Translate(Widget? previous) =>
        previous != null && _paired.TryGetValue(previous, out var next) ? next : null;

    private void ReconcileChildren(Widget previous, Widget next)
    {
        var old = previous.Children;
        var fresh = next.Children;
        // Nothing to pair when either side is empty; a new child list is left with fresh state.
        if (old.Count == 0 || fresh.Count == 0) return;

        Dictionary<string, int>? byName = null;
        for (int i = 0; i < old.Count; i++)
        {
            var name = old[i].Name;
            // On duplicate old names only the first index is kept, so later namesakes can only
            // pair positionally.
            if (!string.IsNullOrEmpty(name)) (byName ??= new()).TryAdd(name, i);
        }
        var claimed = new bool[old.Count];

        // Pass 1: a named sibling pairs with its old self wherever it sits.
        for (int j = 0; j < fresh.Count; j++)
        {
            var name = fresh[j].Name;
            if (!string.IsNullOrEmpty(name) && byName != null &&
                byName.TryGetValue(name, out var i) && !claimed[i])
            {
                // Claiming keeps a second new widget with the same name from taking the same old
                // one.
                claimed[i] = true;
                Reconcile(old[i], fresh[j]);
            }
        }
        // Pass 2: positionally compatible, not-yet-claimed unnamed siblings — but never hand
        // an unnamed sibling's state to a lost *named* widget (a deleted/renamed row's state
        // must not bleed into whatever is now at its old position).
        for (int j = 0; j < fresh.Count && j < old.Count; j++)
        {
            // An index already taken by a named match in pass 1 is skipped.
            if (claimed[j]) continue;
            var freshName = fresh[j].Name;
            if (!string.IsNullOrEmpty(freshName)) continue;
            var oldName = old[j].Name;
            // An old named widget is never paired by position, even when it went unmatched.
            if (!string.IsNullOrEmpty(oldName)) continue;
            claimed[j] = true;
            Reconcile(old[j], fresh[j]);
        }
    }
}
