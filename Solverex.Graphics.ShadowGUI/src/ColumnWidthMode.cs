namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// How a grid column chooses its width. A fixed column keeps one width; a proportional column
/// shares out whatever is left of the grid's width.
/// </summary>
public enum ColumnWidthMode
{
    /// <summary>
    /// Fixed is the zero value and therefore the default for a new column.
    /// </summary>
    Fixed,
    Proportional,
}
