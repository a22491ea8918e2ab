namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>Which of the theme's three faces a control is asking for.</summary>
    public enum FontRole { Ui, Monospace, Serif }
}
