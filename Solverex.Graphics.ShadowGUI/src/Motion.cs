namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The timing of a theme's animation. Speeds are in time-constants per second, as
/// <see cref="StateBlend.Step"/> takes them; durations are in seconds.
/// </summary>
public sealed record Motion
{
    /// <summary>False turns decorative animation off: transitions, glides and the caret blink.</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>Hover, press and focus blends.</summary>
    public float StateSpeed { get; init; }
    /// <summary>Smooth scrolling and sliding indicators.</summary>
    public float GlideSpeed { get; init; }
    public float PopupSeconds { get; init; }
    public float TransitionSeconds { get; init; }
    public float CaretPeriodSeconds { get; init; }
    public double ToastSeconds { get; init; }
    public double TooltipDelaySeconds { get; init; }

    public static Motion Default() => new()
    {
        Enabled = true,
        StateSpeed = 14f,
        GlideSpeed = 18f,
        PopupSeconds = 0.14f,
        TransitionSeconds = 0.22f,
        CaretPeriodSeconds = 1.06f,
        ToastSeconds = 4.0,
        TooltipDelaySeconds = 0.6,
    };

    /// <summary>No animation: states settle within a frame and nothing glides.</summary>
    public static Motion None() => Default() with
    {
        Enabled = false,
        StateSpeed = 1000f,
        GlideSpeed = 1000f,
        PopupSeconds = 0f,
        TransitionSeconds = 0f,
    };
}
