using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;
using System.Collections.Immutable;
using System.Numerics;

namespace Solverex.Graphics.Canvas.Recording;

/// <summary>
/// An <see cref="IGeometrySink"/> that records commands instead of
/// drawing them. The recording the description bridge and native recorders
/// both consume; nothing replays until one of them is asked to.
///
/// <para>Paths and paints are copied on the way in, so the recorder's
/// caller can keep mutating its own objects afterwards.</para>
/// </summary>
public sealed class RecordingSink : IGeometrySink
{
    private readonly List<RecordedCommand> _commands = new();
    private readonly List<string> _failures = new();
    /// <summary>
    /// Ordinal comparison makes Report deduplicate exact strings only, so differently cased
    /// messages are both kept.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    // Open state scopes, innermost last. A layer scope owes a command
    // index: if the recording ends with it still open, replays of the
    // finished recording would restore-close it and draw everything the
    // describer recorded *after* the node's own content on top — so the
    // finished recording defers it instead (see RecordedDrawing).
    private readonly List<(bool IsLayer, int CommandCount)> _open = new();
    private readonly RectF _cullBounds;
    private bool _finished;

    /// <param name="cullBounds">
    /// The bounds of the recording; they become the finished recording's
    /// local bounds.
    /// </param>
    public RecordingSink(RectF cullBounds) => _cullBounds = cullBounds;

    /// <summary>Number of recorded commands.</summary>
    public int CommandCount => _commands.Count;

    /// <summary>
    /// The bounds this recording was made with.
    /// </summary>
    public RectF CullBounds => _cullBounds;

    /// <summary>Snapshot the recording. No further commands can be recorded afterwards.</summary>
    public RecordedDrawing Finish()
    {
        // Set before the snapshot is built; any later Record throws, so the list handed to the
        // drawing never changes again.
        _finished = true;
        return new RecordedDrawing(_commands, _cullBounds, Matrix3x3.Identity, _failures, UnclosedLayerCommand());
    }

    private int UnclosedLayerCommand()
    {
        // The outermost open layer wins, since everything after it sits inside that layer; inner
        // layers need no separate index.
        foreach (var (isLayer, commandCount) in _open)
        {
            if (isLayer) return commandCount;
        }

        return -1;
    }

    /// <inheritdoc/>
    public bool SupportsPixelEffects => true;

    /// <inheritdoc/>
    public IReadOnlyList<string> Failures => _failures;

    /// <inheritdoc/>
    public void Report(string what)
    {
        // Blank or repeated messages are dropped, so each distinct failure is recorded once, both
        // in the list and as a command.
        if (string.IsNullOrWhiteSpace(what) || !_seen.Add(what))
        {
            return;
        }

        _failures.Add(what);
        Record(new RecordedCommand.Report(what));
    }

    /// <inheritdoc/>
    public int Save()
    {
        // Returns the depth before the push, matching a later RestoreToCount to this value undoing
        // exactly this save.
        var depth = _open.Count;
        _open.Add((IsLayer: false, CommandCount: _commands.Count));
        Record(new RecordedCommand.Save());
        return depth;
    }

    /// <inheritdoc/>
    public void Restore()
    {
        // Unbalanced restores are ignored instead of being recorded, so replay never pops below
        // the recording's own scopes.
        if (_open.Count == 0)
        {
            return;
        }

        _open.RemoveAt(_open.Count - 1);
        Record(new RecordedCommand.Restore());
    }

    /// <inheritdoc/>
    public void RestoreToCount(int count)
    {
        // Negative counts clamp to 0; a count at or beyond the current depth records nothing, so
        // no-op restores stay out of the command list.
        var depth = Math.Max(0, count);
        if (depth >= _open.Count)
        {
            return;
        }

        _open.RemoveRange(depth, _open.Count - depth);
        Record(new RecordedCommand.RestoreToCount(depth));
    }

    /// <inheritdoc/>
    public int SaveLayer(RectF? limit = null, Paint? paint = null)
    {
        var depth = _open.Count;
        _open.Add((IsLayer: true, CommandCount: _commands.Count));
        // The paint is cloned like drawing paints, but a null paint is allowed here and stays
        // null.
        Record(new RecordedCommand.SaveLayer(limit, paint?.Clone()));
        return depth;
    }

    /// <inheritdoc/>
    public void Translate(float dx, float dy) => Record(new RecordedCommand.Translate(dx, dy));

    /// <inheritdoc/>
    public void Scale(float sx, float sy) => Record(new RecordedCommand.Scale(sx, sy));

    /// <inheritdoc/>
    public void Concat(Matrix3x3 matrix) => Record(new RecordedCommand.Concat(matrix));

    /// <inheritdoc/>
    public void ClipRect(RectF rect, ClipOperation operation = ClipOperation.Intersect, bool antialias = false) =>
        Record(new RecordedCommand.ClipRect(rect, operation, antialias));

    /// <inheritdoc/>
    public void ClipPath(VectorPath path, ClipOperation operation = ClipOperation.Intersect, bool antialias = true) =>
        Record(new RecordedCommand.ClipPath(Copy(path), operation, antialias));

    /// <inheritdoc/>
    public void DrawPath(VectorPath path, Paint paint) =>
        Record(new RecordedCommand.DrawPath(Copy(path), Copy(paint)));

    /// <inheritdoc/>
    public void DrawRect(RectF rect, Paint paint) =>
        Record(new RecordedCommand.DrawRect(rect, Copy(paint)));

    /// <inheritdoc/>
    public void DrawLine(float x0, float y0, float x1, float y1, Paint paint) =>
        Record(new RecordedCommand.DrawLine(x0, y0, x1, y1, Copy(paint)));

    /// <inheritdoc/>
    public void DrawCircle(Vector2 center, float radius, Paint paint) =>
        Record(new RecordedCommand.DrawCircle(center, radius, Copy(paint)));

    /// <inheritdoc/>
    public void DrawImage(PixelImage image, RectF destination, Paint? paint = null) =>
        Record(new RecordedCommand.DrawImage(image, null, destination, paint?.Clone()));

    /// <inheritdoc/>
    public void DrawImage(PixelImage image, RectF source, RectF destination, Paint? paint = null) =>
        Record(new RecordedCommand.DrawImage(image, source, destination, paint?.Clone()));

    /// <inheritdoc/>
    public void RecordExtension(IRecordedExtension call)
    {
        ArgumentNullException.ThrowIfNull(call);
        Record(new RecordedCommand.Extension(call));
    }

    private void Record(RecordedCommand command)
    {
        if (_finished)
        {
            throw new InvalidOperationException(
                "This recording has been finished; start a new RecordingSink to record more.");
        }

        _commands.Add(command);
    }

    private static Paint Copy(Paint paint) => paint is null
        ? throw new ArgumentNullException(nameof(paint))
        : paint.Clone();

    private static VectorPath Copy(VectorPath path) => path is null
        ? throw new ArgumentNullException(nameof(path))
        : new VectorPath(path);
}
