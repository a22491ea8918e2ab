namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// The reading scale a piece of text is shown at.
    /// </summary>
    public enum TextScale { Body, Caption, Subtitle, Title, Display, Code }
}
