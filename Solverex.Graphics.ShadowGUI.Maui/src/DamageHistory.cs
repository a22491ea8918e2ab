using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// What each ping-pong buffer still owes the surface, measured in integer pixels. The frame's damage
/// alone is incremental per buffer, but the two buffers alternate, so a damage that completed two
/// frames ago must still be on its way to the buffer that receives the next one.
/// </summary>
internal sealed class DamageHistory
{
    private readonly RectI[] _missed;
    private readonly bool[] _full;

    public DamageHistory(int bufferCount)
    {
        // At least one buffer is required. Every buffer index passed in later must lie in [0,
        // BufferCount).
        if (bufferCount < 1) throw new ArgumentOutOfRangeException(nameof(bufferCount));
        _missed = new RectI[bufferCount];
        _full = new bool[bufferCount];
        // Each buffer starts owing the whole surface, so its first use uploads everything.
        InvalidateAll();
    }

    public int BufferCount => _missed.Length;

    /// <summary>Forgets what every buffer has had, so each is fully repaired on its next use.</summary>
    public void InvalidateAll()
    {
        for (int index = 0; index < _missed.Length; index++)
        {
            _missed[index] = RectI.Empty;
            _full[index] = true;
        }
    }

    /// <summary>Whether the buffer has never been repaired since the last invalidation.</summary>
    public bool NeedsFullUpload(int buffer) => _full[buffer];

    /// <summary>What the buffer owes the surface. An <see cref="RectI.IsEmpty">empty</see> rectangle means nothing.</summary>
    public RectI Missed(int buffer) => _missed[buffer];

    /// <summary>
    /// Takes the rectangle this present must update in the chosen buffer, and schedules the frame's
    /// damage for every other buffer. Returns <see cref="RectI.IsEmpty">empty</see> only when the
    /// buffer has been repaired before and neither it nor the frame owes it anything. The frame's
    /// damage is clipped to the surface, so a damage that runs past an edge cannot keep the other
    /// buffers permanently dirty.
    /// </summary>
    public RectI Take(int buffer, RectI frameDamage, int surfaceWidth, int surfaceHeight)
    {
        var surface = RectI.FromXYWH(0, 0, surfaceWidth, surfaceHeight);
        frameDamage = frameDamage.Intersect(surface);
        // A buffer still marked full owes the whole surface. Otherwise it owes what it missed plus
        // this frame's damage, both kept within the surface.
        RectI pending = _full[buffer] ? surface : _missed[buffer].Union(frameDamage).Intersect(surface);

        // The chosen buffer is cleared before the loop, so this frame's damage is never added back
        // to the buffer that receives it.
        _full[buffer] = false;
        _missed[buffer] = RectI.Empty;

        for (int other = 0; other < _missed.Length; other++)
        {
            // Buffers still marked full are skipped: they will take the whole surface anyway.
            if (other != buffer && !_full[other]) _missed[other] = _missed[other].Union(frameDamage);
        }

        return pending;
    }

    /// <summary>Records damage that was taken but not yet presented.</summary>
    public void Defer(RectI frameDamage)
    {
        // Every buffer not marked full gets the damage, the one just taken included, because its
        // present did not happen. The damage is not clipped to the surface here.
        for (int index = 0; index < _missed.Length; index++)
        {
            if (!_full[index]) _missed[index] = _missed[index].Union(frameDamage);
        }
    }
}
