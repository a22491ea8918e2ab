namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Owns a usable platform output boundary without exposing shared-library load failure or missing hardware details to
/// callers. Absence is a normal state: an environment or service contract may reject an API without weakening the
/// application host that has only probed one optional provider.
/// </summary>
public interface IAudioDevice
{
    /// <summary>A stable backend or endpoint name suitable for diagnostics and user-visible device-selection UI.</summary>
    string Name { get; }

    /// <summary>Indicates whether <see cref="TryCreateOutput"/> is expected to allocate a usable voice.</summary>
    bool IsAvailable { get; }

    /// <summary>First-degree actionable diagnosis; it must not replace authoritative configuration state.</summary>
    string Report { get; }

    /// <summary>
    /// Opens a host-owned interleaved stream. The requested rate and channel count are hints; implementations may take
    /// hardware defaults or return null.
    /// </summary>
    IAudioStreamOutput? TryOpenStream(int sampleRate = 0, int channels = 2);

    /// <summary>Returns a voice when the backend can allocate one; otherwise null.</summary>
    IAudioOutput? TryCreateOutput();

    /// <summary>
    /// Temporarily releases and reacquires an exclusive platform endpoint around a foreign-process handoff. Shared device backends
    /// have nothing to release.
    /// </summary>
    public void Suspend() { }
    /// <summary>
    /// The default bodies do nothing, so shared backends need not override Suspend or Resume.
    /// </summary>
    public void Resume() { }
}

/// <summary>Process-wide optional audio-output provider container.</summary>
public static class AudioDevices
{
    private static IAudioDevice? s_default;

    public static IAudioDevice? Default
    {
        // Volatile access lets a device set on one thread be seen by others without a lock. Null
        // means no audio, which is a normal state.
        get => Volatile.Read(ref s_default);
        set => Volatile.Write(ref s_default, value);
    }

    /// <summary>Convenience consumed by editors/players that do not hold a concrete host.</summary>
    public static IAudioOutput? TryCreateOutput()
    {
        var device = Default;
        // Availability is checked first. A null result means no output, not an error, and
        // TryCreateOutput itself may still return null.
        return device is null || !device.IsAvailable ? null : device.TryCreateOutput();
    }
}
