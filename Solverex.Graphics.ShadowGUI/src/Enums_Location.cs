namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>A stack control's arrangement direction.</summary>
    public enum Orientation { Horizontal, Vertical }

    /// <summary>How a control responds when its natural size differs from its layout slot.</summary>
    public enum HorizontalAlignment { Stretch, Left, Center, Right }

    /// <summary>How a control responds when its natural size differs from its layout slot.</summary>
    public enum VerticalAlignment { Stretch, Top, Middle, Bottom }
}
