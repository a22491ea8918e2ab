namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Keeps device-owned audio callbacks behind a synchronous shutdown boundary. Backends enter through <see cref="Render"/>;
/// teardown clears the callback and waits only while a pre-disarm callback may still be touching render locals or the
/// caller's span. Exceptions are contained so an owning device can mute instead of entering native unwind.
/// </summary>
public sealed class AudioStreamGuard
{
    /// <summary>
    /// Records which guard this thread is currently rendering for, so Disarm can refuse to wait on
    /// itself.
    /// </summary>
    [ThreadStatic] private static AudioStreamGuard? t_rendering;
    private AudioStreamCallback? _callback;
    private int _inside;
    private long _failures;

    /// <summary>Allows new callback entries. Reusing a guard without draining preceding entries is a lifecycle violation.</summary>
    public void Arm(AudioStreamCallback render)
    {
        ArgumentNullException.ThrowIfNull(render);
        Interlocked.Exchange(ref _callback, render);
    }

    /// <summary>Prevents later entries and synchronously waits for callbacks that already observed the callback.</summary>
    public void Disarm()
    {
        if (ReferenceEquals(t_rendering, this))
            throw new InvalidOperationException("AudioStreamGuard.Disarm was called from inside its own render callback, which would wait for itself. Stop the stream from another thread.");
        Interlocked.Exchange(ref _callback, null);
        var spin = new SpinWait();
        while (Volatile.Read(in _inside) != 0)
            spin.SpinOnce();
    }

    public bool IsArmed => Volatile.Read(in _callback) is not null;

    public void Render(Span<float> interleaved, int frameCount)
    {
        // Counting the entry before reading the callback is what makes Disarm's wait complete: any
        // entry that could still see the old callback is already counted when Disarm clears it.
        Interlocked.Increment(ref _inside);
        // Restoring the previous value keeps nested renders of different guards on one thread
        // correct.
        var previous = t_rendering;
        t_rendering = this;
        try
        {
            var callback = Volatile.Read(in _callback);
            if (callback is null) { interleaved.Clear(); return; }
            // A throwing callback may leave half-written samples, so the buffer is cleared to
            // silence and the failure only counted.
            try { callback(interleaved, frameCount); }
            catch (Exception) { Interlocked.Increment(ref _failures); interleaved.Clear(); }
        }
        finally
        {
            t_rendering = previous;
            Interlocked.Decrement(ref _inside);
        }
    }

    public long CallbackFailures => Interlocked.Read(in _failures);
}
