using System;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Fills the next <c>frameCount</c> interleaved stereo frames (two floats per frame) of an
/// audio stream, called on the platform's audio thread with the stream's fixed render format.
/// A generator renders into the buffer; the platform forwards the PCM to the device.
/// </summary>
public delegate void AudioStreamCallback(Span<float> interleaved, int frameCount);
