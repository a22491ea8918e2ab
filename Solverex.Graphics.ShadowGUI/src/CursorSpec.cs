namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A requested cursor: a system kind, optionally a picture the pointer wears
/// in its place, and how that picture should be presented.
/// </summary>
public readonly record struct CursorSpec(CursorKind Kind, ShadowCursor? Custom = null,
    CursorPresentation Presentation = CursorPresentation.Auto)
{
    /// <summary>The plain arrow.</summary>
    public static readonly CursorSpec Arrow = new(CursorKind.Arrow);

    /// <summary>No cursor at all.</summary>
    public static readonly CursorSpec Hidden = new(CursorKind.None);

    /// <summary>True when a picture is requested.</summary>
    public bool IsCustom => Custom is not null;

    /// <summary>
    /// A bare kind converts to a request with no picture and automatic presentation.
    /// </summary>
    public static implicit operator CursorSpec(CursorKind kind) => new(kind);

    /// <summary>
    /// A null cursor becomes the plain arrow, so assigning a missing picture never leaves the
    /// pointer without a request.
    /// </summary>
    public static implicit operator CursorSpec(ShadowCursor? cursor)
        => cursor is not null ? new CursorSpec(CursorKind.Arrow, cursor) : Arrow;

    /// <summary>This request with its presentation changed.</summary>
    public CursorSpec With(CursorPresentation presentation) => this with { Presentation = presentation };

    /// <summary>The system cursor shown where the picture is not.</summary>
    public CursorSpec Fallback => new(Kind);

    /// <summary>
    /// The presentation only matters for a picture, so it is printed only then.
    /// </summary>
    public override string ToString()
        => Custom is not null ? $"{Custom} ({Presentation})" : Kind.ToString();
}
