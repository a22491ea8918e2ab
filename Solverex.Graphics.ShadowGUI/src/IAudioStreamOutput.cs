using System;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// A streaming audio sink that asks for samples through a render callback between
    /// <see cref="Start"/> and <see cref="Stop"/>.
    /// </summary>
    public interface IAudioStreamOutput : IDisposable
    {
        int SampleRate { get; }
        int Channels { get; }

        /// <summary>True from <see cref="Start"/> until <see cref="Stop"/>.</summary>
        bool IsRunning { get; }

        /// <summary>
        /// The render callback is only asked for samples while IsRunning is true.
        /// </summary>
        void Start(AudioStreamCallback render);
        void Stop();
    }
}
