namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A stroke two scopes both claim for different actions.
///
/// The table never holds one, because <see cref="AcceleratorTable.Register"/>
/// refuses it. A conflict therefore arises one way only: a CHILD scope binding
/// a stroke its ancestor already has. The child's binding is the nearer one and
/// <i>shadows</i> the outer one.
/// </summary>
public readonly record struct AcceleratorConflict(
    KeyStroke Stroke,
    Accelerator Winner,
    string WinnerScope,
    Accelerator Shadowed,
    string ShadowedScope)
{
    public override string ToString() =>
        $"{KeyNames.Describe(Stroke.Key, Stroke.Modifiers)}: " +
        $"'{Winner.Id}' in {WinnerScope} shadows '{Shadowed.Id}' in {ShadowedScope}";
}
