using System;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One binding: a physical stroke, a stable id, an action.
///
/// The id is the binding's IDENTITY — what <see cref="AcceleratorTable.Rebind"/>
/// finds. The stroke is what is pressed right now, and it is the only part that
/// moves.
/// </summary>
public sealed class Accelerator
{
    public Accelerator(KeyStroke stroke, string id, Action<ShadowContext> action)
    {
        // The stroke is normalised here, so every dictionary key and comparison below works on
        // strokes without lock keys or the repeat flag.
        Stroke = Normalize(stroke);
        // A null id becomes empty. Every such binding then shares that id for ById and Rebind.
        Id = id ?? string.Empty;
        Action = action ?? throw new ArgumentNullException(nameof(action));
    }

    /// <summary>Moves under a re-bind.</summary>
    public KeyStroke Stroke { get; internal set; }

    /// <summary>Stable across re-binds.</summary>
    public string Id { get; }

    public Action<ShadowContext> Action { get; }

    /// <summary>
    /// Asked at dispatch, so a binding whose condition is false does not fire.
    /// </summary>
    public Func<bool>? CanExecute { get; init; }

    /// <summary>
    /// CanExecute runs on each dispatch, so it should be cheap and free of side effects.
    /// </summary>
    public bool IsAvailable => CanExecute is null || CanExecute();

    /// <summary>What the menu writes next to the item.</summary>
    public string Label => KeyNames.Describe(Stroke.Key, Stroke.Modifiers);

    /// <summary>
    /// Whether the binding may still fire while the keyboard is captured for
    /// text editing.
    /// </summary>
    public bool ReachesTextEditing => ReachesTextEditingFor(Stroke);

    /// <summary>Which strokes reach text editing, BEFORE a key event exists for them to ride on.</summary>
    internal static bool ReachesTextEditingFor(KeyStroke stroke)
    {
        // A command modifier means the stroke did NOT come from typing.
        if ((stroke.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Super)) != 0)
            return true;

        // Otherwise only one run of keys reaches it: Escape, Enter and Tab.
        return stroke.Key >= ShadowKey.Escape && stroke.Key <= ShadowKey.Tab;
    }

    /// <summary>
    /// Lock keys are not part of a stroke: Caps Lock changes neither what a key
    /// means nor which table owns it, so a stroke that carried it could never
    /// be found again by anyone in a different shift state. Repeats are dropped
    /// for the same reason.
    /// </summary>
    internal static KeyStroke Normalize(KeyStroke stroke)
    {
        // KeyStroke is copied by value here, so the caller's stroke is left unchanged.
        var normalized = stroke;
        normalized = normalized with { Modifiers = LockKeys.Without(stroke.Modifiers), IsRepeat = false };
        return normalized;
    }

    public override string ToString() => $"{Label} → {Id}";
}
