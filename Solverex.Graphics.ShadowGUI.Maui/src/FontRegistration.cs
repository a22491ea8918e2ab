using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// Reads MauiAsset font files fully into memory and registers them with the manager.
/// </summary>
internal static class FontRegistration
{
    /// <summary>
    /// Faces come back in the order of logicalNames; each keeps its own family name, and its
    /// logical name keys it in the manager. The first unreadable asset throws, and faces registered before it stay registered.
    /// </summary>
    public static async Task<IReadOnlyList<Typeface>> RegisterAsync(
        Func<string, Task<Stream>> open, FontManager manager, IReadOnlyList<string> logicalNames)
    {
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(logicalNames);
        var faces = new List<Typeface>(logicalNames.Count);
        foreach (string name in logicalNames)
        {
            byte[] data;
            await using (Stream stream = await open(name).ConfigureAwait(false))
            using (var buffer = new MemoryStream())
            {
                // The asset is copied whole so the stream is disposed before the manager sees the
                // bytes.
                await stream.CopyToAsync(buffer).ConfigureAwait(false);
                data = buffer.ToArray();
            }
            Typeface face = manager.RegisterFontData(data, nameHint: name)
                ?? throw new InvalidDataException(
                    $"The font asset '{name}' ({data.Length} bytes) could not be read as a TrueType or OpenType face.");
            faces.Add(face);
        }
        return faces;
    }
}
