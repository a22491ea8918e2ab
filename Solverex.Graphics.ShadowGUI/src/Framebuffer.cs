using System.Numerics;
using System.Runtime.InteropServices;
using Solverex.Multimedia.Image;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A host-independent framebuffer view used to publish ShadowGUI frames.
/// </summary>
public static class FramebufferAccess
{
	/// <summary>
	/// Views one framebuffer row as raw bytes, four per pixel, for hosts that upload byte spans.
	/// </summary>
	public static ReadOnlySpan<byte> RowBytes(PixelImage image, int y)
	{
		var row = image.GetRowReadOnlySpan(y);
		return MemoryMarshal.AsBytes(row);
	}

	/// <summary>
	/// Copies a rectangle of pixels into a tightly packed buffer with no row padding. The
	/// destination must hold at least Width * Height * 4 bytes; a 10x3 region needs 120.
	/// </summary>
	public static void CopyRegion(PixelImage image, RectI region, Span<byte> destination)
	{
		int width = region.Width;
		int height = region.Height;
		// An empty or inverted region copies nothing and leaves the destination untouched.
		if (width <= 0 || height <= 0)
			return;

		int rowBytes = width * 4;
		int destinationPitch = rowBytes;
		for (int row = 0; row < height; row++) {
			var source = RowBytes(image, region.Top + row);
			// Slicing throws when the region extends past the image's columns, so callers pass
			// regions that are already clipped to the surface.
			var sourceRow = source.Slice(region.Left * 4, rowBytes);
			sourceRow.CopyTo(destination.Slice(row * destinationPitch, rowBytes));
		}
	}

	/// <summary>
	/// Returns a fresh packed copy of the whole image; a 1180x760 image gives 3,587,200 bytes.
	/// </summary>
	public static byte[] ToRgbaBytes(PixelImage image)
	{
		var bytes = new byte[image.Columns * image.Rows * 4];
		int rowBytes = image.Columns * 4;
		for (int row = 0; row < image.Rows; row++) {
			RowBytes(image, row).CopyTo(bytes.AsSpan(row * rowBytes, rowBytes));
		}
		return bytes;
	}
}

/// <summary>
/// The platform-owned event queue. Hosts post raw native events here from any thread.
/// The host drains it at a safe boundary and hands the batch to the <see cref="ShadowApplication"/>.
/// </summary>
public sealed class EventQueue
{
	private readonly Queue<InputEvent> _events = new();
	private readonly object _gate = new();

	public void Post(InputEvent e)
	{
		lock (_gate)
			_events.Enqueue(e);
	}

	/// <summary>
	/// Each event is dequeued under the lock and then forwarded outside it. This keeps producers
	/// from blocking behind the application, and events posted during the drain are still picked up
	/// before it ends.
	/// </summary>
	public void DrainInto(ShadowApplication application)
	{
		while (true) {
			InputEvent e;
			lock (_gate) {
				if (_events.Count == 0)
					break;
				e = _events.Dequeue();
			}
			application.PostEvent(e);
		}
	}

	public bool IsEmpty
	{
		get { lock (_gate) return _events.Count == 0; }
	}
}
