namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A secure text box that masks its content using <c>•</c> by default.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="TextBox.PasswordChar"/> configures the mask glyph; pass <c>'\0'</c> to reveal characters.
/// </para>
/// </remarks>
public sealed class PasswordBox : TextBox
{
    /// <summary>
    /// Initializes a masked text input with a lock icon.
    /// </summary>
    /// <remarks>
    /// This constructor sets <see cref="TextBox.PasswordChar"/> to <c>•</c>.
    /// Use <see cref="IsRevealed"/> to toggle temporarily visible password text.
    /// </remarks>
    public PasswordBox() : base("")
    {
        // The mask glyph must match the one IsRevealed restores, or hiding the text again would
        // switch to a different character.
        PasswordChar = '•';
        LeadingIcon = Icon.Lock;
    }

    /// <summary>
    /// Gets or sets whether the mask character is disabled and the text is visible.
    /// </summary>
    /// <remarks>
    /// Set this to <see langword="true"/> to reveal typed or existing password text.
    /// Set it to <see langword="false"/> to restore the mask.
    /// </remarks>
    /// <value><see langword="true"/> when <see cref="TextBox.PasswordChar"/> is <c>'\0'</c>; otherwise <see langword="false"/>.</value>
    public bool IsRevealed
    {
        // Revealed state is derived from PasswordChar alone, so setting PasswordChar to '\0'
        // directly also reports the box as revealed.
        get => PasswordChar == '\0';
        set => PasswordChar = value ? '\0' : '•';
    }
}
