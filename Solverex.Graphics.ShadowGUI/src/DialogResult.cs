namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The result a dialog returned, through its completion task.
/// </summary>
public enum DialogResult
{
    /// <summary>
    /// No button has completed the dialog yet.
    /// </summary>
    None,

    /// <summary>
    /// The OK button.
    /// </summary>
    Ok,

    /// <summary>
    /// The Cancel button, or the escape key through the button that holds it when one exists.
    /// </summary>
    Cancel,

    /// <summary>
    /// The Yes button.
    /// </summary>
    Yes,

    /// <summary>
    /// The No button.
    /// </summary>
    No,

    /// <summary>
    /// The Save button.
    /// </summary>
    Save,

    /// <summary>
    /// The Discard button.
    /// </summary>
    Discard,
}
