namespace Solverex.Graphics.ShadowGUI;

public abstract partial class Widget
{
    // True when any length is held in UI units, so a scale change re-derives this widget's size.
    private bool HasUnitLength =>
        !float.IsNaN(_widthUnits) || !float.IsNaN(_heightUnits)
        || !float.IsNaN(_minWidthUnits) || !float.IsNaN(_minHeightUnits)
        || !float.IsNaN(_maxWidthUnits) || !float.IsNaN(_maxHeightUnits)
        || _marginUnits.HasValue || _paddingUnits.HasValue;

    // Scaled lengths are rounded to whole pixels so edges stay crisp.
    protected static float Round(float value) => MathF.Round(value);
}
