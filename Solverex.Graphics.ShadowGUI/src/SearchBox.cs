using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A dedicated single-line query input with a leading search icon and Escape-to-clear behavior.
/// </summary>
/// <remarks>
/// <para>
/// Pressing Escape clears the query. <see cref="QueryChanged"/> fires on every modification.
/// </para>
/// </remarks>
public sealed class SearchBox : TextBox
{
    protected override AccessibleRole DefaultRole => AccessibleRole.SearchBox;

    /// <summary>
    /// Initializes a search input with a magnifying-glass prefix icon.
    /// </summary>
    /// <param name="placeholder">Hint text shown while the box is empty.</param>
    public SearchBox(string? placeholder = null) : base("")
    {
        // An empty placeholder makes PlaceholderText fall back to the localized default string.
        Placeholder = placeholder ?? string.Empty;
        LeadingIcon = Icon.Search;
    }

    /// <summary>
    /// Gets the search box placeholder.
    /// </summary>
    /// <remarks>
    /// Resolves to the <c>shadow.control.searchPlaceholder</c> string when no custom placeholder has been set.
    /// </remarks>
    protected override string PlaceholderText => Placeholder.Length > 0
        ? Placeholder
        : Strings["shadow.control.searchPlaceholder"];

    /// <summary>
    /// Event raised when the query text changes.
    /// </summary>
    /// <remarks>
    /// Use this instead of <see cref="TextBox.TextChanged"/> in application code.
    /// </remarks>
    public event Action<string> QueryChanged
    {
        // QueryChanged has no storage of its own; handlers are attached directly to TextChanged,
        // so removing one through either event detaches it.
        add => TextChanged += value;
        remove => TextChanged -= value;
    }

    /// <summary>
    /// Clears the text when Escape is pressed.
    /// </summary>
    /// <param name="key">Keyboard shortcut gesture passed by the framework.</param>
    /// <param name="context">Framework runtime context.</param>
    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        // Escape on an empty box falls through to the base handler, so an outer dialog or popup
        // can still react to it.
        if (key.Key == ShadowKey.Escape && Text.Length > 0)
        {
            // Assigning Text raises TextChanged, so QueryChanged subscribers see the empty query.
            Text = string.Empty;
            // Consuming the key keeps the same Escape press from also closing an enclosing surface
            // after the query was cleared.
            context.Input.Consume(ShadowKey.Escape);
            return;
        }

        base.OnKeyDown(key, context);
    }
}
