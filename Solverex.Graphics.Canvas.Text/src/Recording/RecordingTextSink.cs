using Solverex.Graphics.Canvas.Recording;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.OpenType;
using Solverex.Graphics.Canvas.Text.Rendering;

namespace Solverex.Graphics.Canvas.Text.Recording;

/// <summary>
/// Records geometry and offline-safe retained text layouts. The original text string is not required for
/// replay; glyph bitmaps, positions, backgrounds, colors and decorations are inside the spans.
/// </summary>
public sealed class RecordingTextSink : TextSink
{
    private readonly RecordingSink _recorder;

    public RecordingTextSink(RectF cullBounds)
        : this(new RecordingSink(cullBounds))
    {
    }

    private RecordingTextSink(RecordingSink recorder) : base(recorder) => _recorder = recorder;

    public int CommandCount => _recorder.CommandCount;

    public RectF CullBounds => _recorder.CullBounds;

    public RecordedDrawing Finish() => _recorder.Finish();

    public override void DrawTextLayout(TextLayoutResult layout, float x, float y, TextRenderOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Options are cloned so later changes to the caller's options do not alter what replays;
        // the layout itself is kept by reference.
        _recorder.RecordExtension(new RecordedTextLayout(layout, x, y, options?.Clone()));
    }

    private sealed class RecordedTextLayout(TextLayoutResult layout, float x, float y, TextRenderOptions? options) : IRecordedExtension
    {
        public void ReplayInto(IGeometrySink sink)
        {
            // Replay targets that cannot draw text are wrapped in a TextSink over the geometry
            // sink, so recorded text still draws into any geometry sink.
            if (sink is not ITextSink textSink) textSink = new TextSink(sink);
            textSink.DrawTextLayout(layout, x, y, options);
        }
    }
}
