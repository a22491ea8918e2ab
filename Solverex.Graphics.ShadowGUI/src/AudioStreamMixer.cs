/*
 * Sums several software voices into one platform stream. CreateVoice appends a voice under a lock
 * and starts the stream if it is not running; the stream then calls Render, which zeroes the
 * buffer and lets each voice add its resampled, volume-scaled frames. Each voice keeps a
 * fixed-point play position and a state, and writes them back with compare-exchange so that Stop,
 * seeks and reloads from other threads win over a concurrent mix. Disposing a voice removes it
 * from the mixer; disposing the mixer empties the list and then stops and disposes the stream.
 */
namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Shares one platform stream between software voices so simultaneous sounds on one device are summed rather than
/// competing for an exclusive callback. The mixer owns the stream lifetime; voices own only their sample envelopes.
/// </summary>
public sealed class AudioStreamMixer : IDisposable
{
    private readonly IAudioStreamOutput _stream;
    private readonly AudioStreamCallback _render;
    private readonly object _gate = new();
    /// <summary>
    /// Copy-on-write array: it is replaced but never changed in place, so Render can loop over a
    /// snapshot without taking _gate.
    /// </summary>
    private StreamedAudioOutput[] _voices = [];
    private bool _disposed;

    public AudioStreamMixer(IAudioStreamOutput stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        // Caches the method group as one delegate, so every Start call receives the same instance.
        _render = Render;
    }

    public int SampleRate => _stream.SampleRate;
    public int Channels => _stream.Channels;
    public int VoiceCount => Volatile.Read(ref _voices).Length;

    public IAudioOutput CreateVoice()
    {
        var voice = new StreamedAudioOutput(this);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var next = new StreamedAudioOutput[_voices.Length + 1];
            _voices.CopyTo(next, 0);
            next[^1] = voice;
            Volatile.Write(ref _voices, next);
            // If Start throws, the error is stored in LastStartFailure, a Stop is attempted and
            // its own errors are ignored. The voice is still returned, so CreateVoice does not
            // throw for a start failure.
            if (!_stream.IsRunning)
            {
                try { _stream.Start(_render); }
                catch (Exception failure) { LastStartFailure = failure; try { _stream.Stop(); } catch (Exception) { } }
            }
        }
        return voice;
    }

    /// <summary>Exposes the failure after <see cref="CreateVoice"/> has kept its optional-audio contract non-throwing.</summary>
    public Exception? LastStartFailure { get; private set; }

    internal void Remove(StreamedAudioOutput voice)
    {
        lock (_gate)
        {
            var index = Array.IndexOf(_voices, voice);
            // An absent voice is ignored. This makes a second voice Dispose, or one after the
            // mixer was disposed and cleared, do nothing.
            if (index < 0) return;
            var next = new StreamedAudioOutput[_voices.Length - 1];
            Array.Copy(_voices, 0, next, 0, index);
            Array.Copy(_voices, index + 1, next, index, _voices.Length - index - 1);
            Volatile.Write(ref _voices, next);
        }
    }

    private void Render(Span<float> interleaved, int frameCount)
    {
        var channels = _stream.Channels;
        var sampleRate = _stream.SampleRate;
        // Mixes only what both the frame count and the buffer allow. For example, 512 stereo
        // frames in a 1000-float buffer give 1000 floats, which is 500 frames handed to each
        // voice. Floats past used are left as they were.
        var used = Math.Min(interleaved.Length, frameCount * channels);
        var live = interleaved[..used];
        live.Clear();
        foreach (var voice in Volatile.Read(ref _voices))
            voice.MixInto(live, used / channels, channels, sampleRate);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            Volatile.Write(ref _voices, []);
        }
        _stream.Stop();
        _stream.Dispose();
    }
}

internal sealed class StreamedAudioOutput : IAudioOutput
{
    private const int Stopped = 0;
    private const int Playing = 1;
    private const int Paused = 2;
    /// <summary>
    /// Positions are 32.32 fixed-point frame counts: the upper 32 bits are the frame index and the
    /// lower 32 bits are the fraction between frames.
    /// </summary>
    private const double FixedOne = 1L << 32;

    private readonly AudioStreamMixer _mixer;
    private Clip? _clip;
    private long _position;
    private int _state;
    private float _volume = 1f;

    internal StreamedAudioOutput(AudioStreamMixer mixer) => _mixer = mixer;

    public void Load(float[] interleavedSamples, int channels, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(interleavedSamples);
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        // Playback is stopped before the clip is swapped and the position reset, so a reload needs
        // a new Play. The samples are cloned, so later edits to the caller's array do not reach
        // playback.
        Volatile.Write(ref _state, Stopped);
        Volatile.Write(ref _clip, new Clip((float[])interleavedSamples.Clone(), channels, sampleRate));
        Interlocked.Exchange(ref _position, 0);
    }

    public void Play()
    {
        if (Volatile.Read(ref _clip) is null) return;
        Volatile.Write(ref _state, Playing);
    }

    /// <summary>
    /// Changes only Playing to Paused; pausing a stopped voice leaves it stopped.
    /// </summary>
    public void Pause() => Interlocked.CompareExchange(ref _state, Paused, Playing);

    public void Stop()
    {
        Volatile.Write(ref _state, Stopped);
        Interlocked.Exchange(ref _position, 0);
    }

    public TimeSpan Position
    {
        get
        {
            var clip = Volatile.Read(ref _clip);
            return clip is null ? TimeSpan.Zero : TimeSpan.FromSeconds(Interlocked.Read(ref _position) / FixedOne / clip.SampleRate);
        }
        set
        {
            var clip = Volatile.Read(ref _clip);
            if (clip is null) return;
            // Clamped to [0, Frames]. Seeking to Frames makes the next MixInto treat the clip as
            // exhausted, rewind it and stop.
            var frame = Math.Clamp(value.TotalSeconds * clip.SampleRate, 0, clip.Frames);
            Interlocked.Exchange(ref _position, (long)(frame * FixedOne));
        }
    }

    public TimeSpan Duration
    {
        get
        {
            var clip = Volatile.Read(ref _clip);
            return clip is null ? TimeSpan.Zero : TimeSpan.FromSeconds((double)clip.Frames / clip.SampleRate);
        }
    }

    public float Volume
    {
        get => Volatile.Read(ref _volume);
        set => Volatile.Write(ref _volume, Math.Clamp(value, 0f, 1f));
    }

    public bool IsPlaying => Volatile.Read(ref _state) == Playing;

    internal void MixInto(Span<float> output, int frameCount, int outChannels, int outRate)
    {
        if (Volatile.Read(ref _state) != Playing) return;
        var clip = Volatile.Read(ref _clip);
        if (clip is null || clip.Frames == 0 || outRate <= 0) return;
        var start = Interlocked.Read(ref _position);
        // Source frames advanced per output frame. For a 44100 Hz clip on a 48000 Hz stream this
        // is 0.91875 × 2^32.
        var step = (long)(clip.SampleRate / (double)outRate * FixedOne);
        var volume = Volatile.Read(ref _volume);
        var samples = clip.Samples;
        var srcChannels = clip.Channels;
        var frames = clip.Frames;
        var position = start;
        var exhausted = false;
        for (var frame = 0; frame < frameCount; frame++)
        {
            var index = position >> 32;
            if (index < 0 || index >= frames) { exhausted = true; break; }
            var mu = (float)((position & 0xFFFFFFFFL) / FixedOne);
            // The last frame has no successor, so it interpolates with itself.
            var next = index + 1 < frames ? index + 1 : index;
            var leftBase = (int)(index * srcChannels);
            var rightBase = (int)(next * srcChannels);
            var outBase = frame * outChannels;
            for (var channel = 0; channel < outChannels; channel++)
            {
                // Maps channels by modulo: a mono clip feeds every output channel, while a stereo
                // clip on a mono stream contributes only its first channel.
                var srcChannel = channel % srcChannels;
                var a = samples[leftBase + srcChannel];
                var b = samples[rightBase + srcChannel];
                output[outBase + channel] += (a + (b - a) * mu) * volume;
            }
            position += step;
        }
        // Catches the case where the loop finished all frames but the position has moved past the
        // end of the clip.
        if (position >> 32 >= frames) exhausted = true;
        if (exhausted)
        {
            // Writes back only if _position still equals start. If Stop, a seek or Load changed it
            // during the mix, their value is kept. On exhaustion the position rewinds to 0 and the
            // state changes only if it is still Playing.
            if (Interlocked.CompareExchange(ref _position, 0, start) == start) Interlocked.CompareExchange(ref _state, Stopped, Playing);
        }
        else Interlocked.CompareExchange(ref _position, position, start);
    }

    public void Dispose()
    {
        Volatile.Write(ref _state, Stopped);
        _mixer.Remove(this);
    }

    private sealed class Clip(float[] samples, int channels, int sampleRate)
    {
        public float[] Samples { get; } = samples;
        public int Channels { get; } = channels;
        public int SampleRate { get; } = sampleRate;
        /// <summary>
        /// Integer division drops a trailing partial frame: 5 floats in stereo give 2 frames.
        /// </summary>
        public long Frames { get; } = samples.Length / channels;
    }
}
