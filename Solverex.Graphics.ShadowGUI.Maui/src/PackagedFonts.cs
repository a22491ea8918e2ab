using System.Collections.Generic;
using System.Threading.Tasks;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.ShadowGUI;
using Microsoft.Maui.Storage;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// Registers MAUI app-package fonts with the process-wide <see cref="FontManager"/>.
/// App-package fonts are visible to the application only, so registration must be explicit.
/// </summary>
public static class PackagedFonts
{
    private static readonly object s_gate = new();
    private static readonly List<Typeface> s_registered = new();

    /// <summary>
    /// Opens each package file and registers it under its logical name. Returns the typefaces
    /// registered by this call.
    /// </summary>
    public static async Task<IReadOnlyList<Typeface>> RegisterAsync(params string[] logicalNames)
    {
        // Registration happens outside the lock, so concurrent calls may interleave their
        // additions to the list.
        var added = await FontRegistration.RegisterAsync(
            FileSystem.OpenAppPackageFileAsync,
            FontManager.Default,
            logicalNames);

        lock (s_gate)
        {
            s_registered.AddRange(added);
        }

        return added;
    }

    /// <summary>The typefaces registered so far, for diagnostics.</summary>
    public static IReadOnlyList<Typeface> Registered
    {
        // A copy is returned so callers can enumerate it while other threads register more fonts.
        get { lock (s_gate) return [.. s_registered]; }
    }

    /// <summary>
    /// True when the face was registered from the app package.
    /// </summary>
    public static bool IsPackaged(Typeface face)
    {
        // Identity comparison is used, so an equal typeface obtained elsewhere does not count as
        // packaged.
        lock (s_gate)
            foreach (var registered in s_registered)
                if (ReferenceEquals(registered, face))
                    return true;

        return false;
    }
}
