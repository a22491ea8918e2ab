using System;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Per-frame state of one gamepad: held buttons, pressed/released edges and
/// analog axis positions.
/// </summary>
/// <remarks>
/// The gamepad equivalent of <see cref="KeyboardState"/>: plain C#, with the
/// backend pushing button and axis changes into it.
/// </remarks>
public sealed class GamepadState
{
    /// <summary>Buttons tracked per gamepad.</summary>
    public const int MaxButtons = 32;

    /// <summary>Analog axes tracked per gamepad.</summary>
    public const int MaxAxes = 8;

    /// <summary>
    /// Shared instance that is never connected, so lookups can return it instead of null.
    /// </summary>
    public static GamepadState Disconnected { get; } = new GamepadState();

    readonly bool[] _down = new bool[MaxButtons];
    readonly bool[] _pressedEdge = new bool[MaxButtons];
    readonly bool[] _releasedEdge = new bool[MaxButtons];
    readonly float[] _axes = new float[MaxAxes];

    internal GamepadState() { }

    public bool Connected { get; private set; }

    /// <summary>This gamepad's device name — empty when it doesn't have one.</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>Number of buttons this specific gamepad reports.</summary>
    public int ButtonCount { get; private set; }

    /// <summary>Number of analog axes this specific gamepad reports.</summary>
    public int AxisCount { get; private set; }

    /// <summary>Axis values with a magnitude below this read as 0.</summary>
    public float Deadzone { get; internal set; }

    /// <summary>
    /// The uint cast rejects negative indices and ones past the end in one comparison; out-of-range
    /// buttons read as not held.
    /// </summary>
    public bool IsDown(int button) => (uint)button < MaxButtons && _down[button];
    public bool Pressed(int button) => (uint)button < MaxButtons && _pressedEdge[button];
    public bool Released(int button) => (uint)button < MaxButtons && _releasedEdge[button];

    public bool AnyButtonDown()
    {
        for (int i = 0; i < MaxButtons; i++) if (_down[i]) return true;
        return false;
    }

    public bool AnyButtonPressed()
    {
        for (int i = 0; i < MaxButtons; i++) if (_pressedEdge[i]) return true;
        return false;
    }

    /// <summary>Axis value in -1..1 (0 for a missing axis), with the
    /// <see cref="Deadzone"/> applied.</summary>
    public float Axis(int axis)
    {
        float v = RawAxis(axis);
        // The dead zone test is strict: with Deadzone 0.2, a value of 0.2 passes through and 0.19
        // reads as 0.
        return MathF.Abs(v) < Deadzone ? 0f : v;
    }

    /// <summary>Enum-typed overload so callers can write
    /// <c>gamepad.Axis(GamepadAxis.LeftX)</c> directly.</summary>
    public float Axis(GamepadAxis axis) => Axis((int)axis);

    /// <summary>Axis value in -1..1 (0 for a missing axis) with no deadzone.</summary>
    public float RawAxis(int axis) => (uint)axis < MaxAxes ? _axes[axis] : 0f;

    /// <summary>Enum-typed overload — see <see cref="Axis(GamepadAxis)"/>.</summary>
    public float RawAxis(GamepadAxis axis) => RawAxis((int)axis);

    internal void Connect(string name, int buttonCount, int axisCount)
    {
        Connected = true;
        Name = name ?? string.Empty;
        // Reported counts above the tracked limits are capped, e.g. 40 buttons becomes 32.
        ButtonCount = Math.Clamp(buttonCount, 0, MaxButtons);
        AxisCount = Math.Clamp(axisCount, 0, MaxAxes);
    }

    internal void Disconnect()
    {
        for (int i = 0; i < MaxButtons; i++)
        {
            // A button held at disconnect reports Released this frame, so callers see the release
            // rather than a stuck button.
            if (_down[i]) _releasedEdge[i] = true;
            _down[i] = false;
        }
        Array.Clear(_axes);
        Connected = false;
        Name = string.Empty;
        ButtonCount = 0;
        AxisCount = 0;
    }

    internal bool SetButton(int button, bool down)
    {
        if ((uint)button >= MaxButtons) return false;
        _down[button] = down;
        // Edges are latched, not replaced: a press and release in one frame leaves both Pressed
        // and Released true until EndFrame.
        if (down) _pressedEdge[button] = true; else _releasedEdge[button] = true;
        return true;
    }

    internal bool SetAxis(int axis, float position)
    {
        if ((uint)axis >= MaxAxes) return false;
        float clamped = Math.Clamp(position, -1f, 1f);
        // Returns false when the clamped value is unchanged, so the result means the stored
        // position moved.
        if (_axes[axis] == clamped) return false;
        _axes[axis] = clamped;
        return true;
    }

    internal void EndFrame()
    {
        // Must run after the frame's input is read; clearing earlier loses the edges, clearing
        // never leaves them true forever.
        Array.Clear(_pressedEdge);
        Array.Clear(_releasedEdge);
    }
}
