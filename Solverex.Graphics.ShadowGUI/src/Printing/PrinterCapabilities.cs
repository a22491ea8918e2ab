namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>
/// What a destination offers beyond the universal print: the identity
/// in <see cref="PrinterInfo.Name"/> is what the platform addresses,
/// while these flags describe which output settings are honest
/// choices on it. Capabilities past this set — paper trays, stapling,
/// resolution — belong to the platform dialog the caller invokes; the
/// portable surface carries what every print must state.
/// </summary>
/// <param name="Duplex">True when the printer prints both sides of a page.</param>
/// <param name="Color">True when the printer prints in color.</param>
/// <param name="Collate">True when the printer collates copies itself.</param>
/// <param name="Known">
/// False when the host could not be asked at all — the safe default,
/// which keeps every mode choice available and complains at print
/// time, exactly as before capabilities existed.
/// </param>
public readonly record struct PrinterCapabilities(
    bool Duplex,
    bool Color,
    bool Collate,
    bool Known = true)
{
    /// <summary>The capabilities used when the host could not be asked.</summary>
    public static PrinterCapabilities Unknown { get; } = new(false, false, false, Known: false);
}
