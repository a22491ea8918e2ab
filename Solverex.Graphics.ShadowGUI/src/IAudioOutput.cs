using System;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// A buffered audio sink: loads interleaved samples once, then plays, pauses and stops them.
    /// </summary>
    public interface IAudioOutput : IDisposable
    {
        /// <summary>
        /// Samples are interleaved, so the array holds one value per channel for each frame. Two
        /// channels at 48000 Hz take 96000 floats per second, and Duration follows from length
        /// divided by channels and sample rate.
        /// </summary>
        void Load(float[] interleavedSamples, int channels, int sampleRate);
        void Play();
        void Pause();
        void Stop();

        TimeSpan Position { get; set; }

        TimeSpan Duration { get; }

        float Volume { get; set; }

        bool IsPlaying { get; }
    }
}
