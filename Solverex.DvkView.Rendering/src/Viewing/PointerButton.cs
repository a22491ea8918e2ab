namespace Solverex.DvkView.Viewing;

/// <summary>Which button of the pointer went down or up; the primary one drags the graph.</summary>
public enum PointerButton
{
    /// <summary>The main button, or a touch.</summary>
    Primary,
    /// <summary>The second button.</summary>
    Secondary,
    /// <summary>The middle button, or the wheel pressed.</summary>
    Middle,
}
