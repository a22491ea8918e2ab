/*
 * Captures canvas calls as immutable records so they can be replayed later against any
 * IGeometrySink. Each nested record holds the arguments of one call. Its ReplayInto override
 * forwards those arguments unchanged to the sink method of the same kind, so replaying the
 * commands in recorded order reproduces the original call sequence. Because they are records,
 * commands compare by value across their fields.
 */
using System;
using System.Numerics;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Recording;

internal abstract record RecordedCommand
{
    internal sealed record Save() : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.Save();
    }

    internal sealed record Restore() : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.Restore();
    }

    /// <summary>
    /// This command is not forwarded like the others: its ReplayInto throws
    /// InvalidOperationException. Whatever walks the recorded list must intercept it and act on
    /// RelativeDepth itself before dispatching to ReplayInto.
    /// </summary>
    internal sealed record RestoreToCount(int RelativeDepth) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink)
            => throw new InvalidOperationException("RestoreToCount is rebased by the replay loop and never replayed directly.");
    }

    /// <summary>
    /// A null Limit is passed through to the sink as null rather than being replaced by a default
    /// rectangle.
    /// </summary>
    internal sealed record SaveLayer(RectF? Limit, Paint Paint) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.SaveLayer(Limit, Paint);
    }

    internal sealed record Translate(float Dx, float Dy) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.Translate(Dx, Dy);
    }

    internal sealed record Scale(float Sx, float Sy) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.Scale(Sx, Sy);
    }

    internal sealed record Concat(Matrix3x3 Matrix) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.Concat(Matrix);
    }

    internal sealed record ClipRect(RectF Rect, ClipOperation Operation, bool Antialias) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.ClipRect(Rect, Operation, Antialias);
    }

    internal sealed record ClipPath(VectorPath Path, ClipOperation Operation, bool Antialias) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.ClipPath(Path, Operation, Antialias);
    }

    internal sealed record DrawPath(VectorPath Path, Paint Paint) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.DrawPath(Path, Paint);
    }

    internal sealed record DrawRect(RectF Rect, Paint Paint) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.DrawRect(Rect, Paint);
    }

    internal sealed record DrawLine(float X0, float Y0, float X1, float Y1, Paint Paint) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.DrawLine(X0, Y0, X1, Y1, Paint);
    }

    internal sealed record DrawCircle(Vector2 Center, float Radius, Paint Paint) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.DrawCircle(Center, Radius, Paint);
    }

    internal sealed record DrawImage(PixelImage Image, RectF? Source, RectF Destination, Paint Paint) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink)
        {
            // A null Source selects the sink overload without a source rectangle, so the overload
            // chosen at record time is reproduced exactly on replay.
            if (Source is { } source)
            {
                sink.DrawImage(Image, source, Destination, Paint);
            }
            else
            {
                sink.DrawImage(Image, Destination, Paint);
            }
        }
    }

    /// <summary>
    /// Replay is delegated to the wrapped call object, which lets calls outside this fixed set of
    /// records travel through the same recording.
    /// </summary>
    internal sealed record Extension(IRecordedExtension Call) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => Call.ReplayInto(sink);
    }

    internal sealed record Report(string What) : RecordedCommand
    {
        public override void ReplayInto(IGeometrySink sink) => sink.Report(What);
    }

    /// <summary>
    /// Every nested record overrides this to forward its own fields to the sink, except
    /// RestoreToCount, which throws.
    /// </summary>
    public abstract void ReplayInto(IGeometrySink sink);
}
