/*
 * Names the five docking sides, numbered 0 for Left through 4 for Fill.
 */
namespace Solverex.Graphics.ShadowGUI
{
    public enum Dock
    {
        Left = 0, Top = 1, Right = 2, Bottom = 3, Fill = 4
    }
}
