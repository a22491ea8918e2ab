namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The recognised button appearance presets. Callers do not specify raw colors — they pick a
/// variant and the button takes care of fill, border, and label treatment.
/// </summary>
public enum ButtonVariant
{
    /// <summary>
    /// Emphasized button styling: the main OK/Save/Create controls.
    /// </summary>
    Primary,

    /// <summary>
    /// Standard button fill and border, for secondary controls such as Cancel or Close.
    /// </summary>
    Default,

    /// <summary>
    /// Border-free button, for controls such as Find Next or a navigation action.
    /// </summary>
    Subtle,

    /// <summary>
    /// A destructive action on a filled button.
    /// </summary>
    Danger,

    /// <summary>
    /// A destructive action on a bordered button, for contexts where a filled one would be too
    /// loud.
    /// </summary>
    DangerOutline,
}
