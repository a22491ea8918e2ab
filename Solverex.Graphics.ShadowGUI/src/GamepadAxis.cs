namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>A continuous control of a gamepad.</summary>
    public enum GamepadAxis { X, Y, Z, R, U, V, HatX, HatY }
}
