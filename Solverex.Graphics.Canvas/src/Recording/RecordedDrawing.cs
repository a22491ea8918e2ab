using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using System.Collections.Immutable;
using System.Numerics;

namespace Solverex.Graphics.Canvas.Recording;

/// <summary>
/// A replayable, transformable, geometry-level recording.
///
/// <para>Retained surfaces, shape picture proxies, render-node display
/// lists and ordinary canvas recording all produce this one thing. Replay
/// into any <see cref="IGeometrySink"/> — the raster canvas, recorders,
/// the QPainter description bridge — and the result is the same design at
/// the sink's resolution.</para>
///
/// <para>Immutable. Hand it across threads freely.</para>
/// </summary>
public sealed class RecordedDrawing
{
    private readonly IReadOnlyList<RecordedCommand> _commands;
    private readonly Matrix3x3 _transform;
    private readonly IReadOnlyList<string> _failures;
    private readonly RectF _localBounds;
    // First command index still inside an effectful layer when the
    // recording finished, or -1. Sinks with pixel effects skip the
    // commands from there on — see Replay.
    private readonly int _unclosedLayerCommand;

    internal RecordedDrawing(
        IReadOnlyList<RecordedCommand> commands,
        RectF localBounds,
        Matrix3x3 transform,
        IReadOnlyList<string> failures,
        int unclosedLayerCommand)
    {
        _commands = commands;
        _transform = transform;
        _failures = failures;
        _localBounds = localBounds;
        _unclosedLayerCommand = unclosedLayerCommand;
    }

    /// <summary>Bounds after this recording's own transform.</summary>
    public RectF Bounds => _transform.IsIdentity ? _localBounds : _transform.MapRect(_localBounds);

    /// <summary>Number of recorded commands.</summary>
    public int CommandCount => _commands.Count;

    /// <summary>Whether anything was recorded at all.</summary>
    public bool IsEmpty => _commands.Count == 0;

    /// <summary>
    /// Failures noted while recording — today, content kinds the describer
    /// cannot carry. Render proxies surface these as diagnostics rather than
    /// silently dropping vocabulary.
    /// </summary>
    public IReadOnlyList<string> Failures => _failures;

    /// <summary>Replay into a sink at the recording's own scale.</summary>
    public void Replay(IGeometrySink sink) => Replay(sink, Matrix3x3.Identity);

    /// <summary>
    /// Replay into a sink, with an extra local-space transform (e.g. the
    /// canvas's current matrix when a retained surface is drawn into it).
    /// The sink's stack is restored afterwards, so every replay composes
    /// against the sink's current state and leaves it untouched.
    ///
    /// <para><b>Open layers.</b> Effectful layers can be recorded as open —
    /// retained captures record the unclosed tail of their layer region, and
    /// describer proxies draw a node's deferred layer onward.
    /// <c>Replay</c> closes the captured block with one full-fidelity restore
    /// and skips the orphaned layer commands, so a layer picture replays
    /// exactly as drawn. Sinks without pixel effects (the QPainter bridge)
    /// composite open layers as ordinary geometry instead.</para>
    /// </summary>
    public void Replay(IGeometrySink sink, in Matrix3x3 transform)
    {
        ArgumentNullException.ThrowIfNull(sink);

        // Save returns the depth before its own snapshot, so restoring to stackScope undoes the
        // snapshot and everything the replay leaves open, even if a command throws.
        var stackScope = sink.Save();
        // Recording depths are made relative to the replay block: the
        // block's own open snapshot is depth 0, so sinks that bound their
        // stacks can drop entries the recording ends without restoring.
        var scope = stackScope + 1;
        // The caller's transform is applied outside the recording's own, so Transformed and the
        // replay transform compose in the same order.
        var effectiveTransform = Matrix3x3.Concat(transform, _transform);
        // Only sinks with pixel effects truncate at the open layer; others replay every command
        // and composite the open layer as plain geometry.
        var limit = _unclosedLayerCommand >= 0 && sink.SupportsPixelEffects
            ? _unclosedLayerCommand
            : int.MaxValue;
        try
        {
            if (!effectiveTransform.IsIdentity)
            {
                sink.Concat(effectiveTransform);
            }

            for (var i = 0; i < _commands.Count; i++)
            {
                var command = _commands[i];
                // Commands from the open layer onward are skipped; reports
                // still replay so diagnostics surface.
                if (i >= limit && command is not RecordedCommand.Report)
                {
                    continue;
                }
                // The block's snapshot lives at relative depth 0; recorded
                // absolute depths are replay-relative.
                if (command is RecordedCommand.RestoreToCount toDepth)
                {
                    // Recorded depths count from the recording's first Save, so they are offset by
                    // the replay block's depth; passing them through raw would unwind the sink's
                    // outer state.
                    sink.RestoreToCount(scope + toDepth.RelativeDepth);
                    continue;
                }
                // Plain Restore commands go through unchanged; the final RestoreToCount closes
                // anything they leave open.
                command.ReplayInto(sink);
            }
        }
        finally
        {
            sink.RestoreToCount(stackScope);
        }
    }

    /// <summary>
    /// This recording with a further local-space transform prepended — the
    /// geometry-level twin of drawing the recording after applying that
    /// transform. Used when a retained surface is composited under the
    /// canvas's current matrix.
    /// </summary>
    public RecordedDrawing Transformed(in Matrix3x3 transform) =>
        new(_commands, _localBounds, Matrix3x3.Concat(transform, _transform), _failures, _unclosedLayerCommand);
}
