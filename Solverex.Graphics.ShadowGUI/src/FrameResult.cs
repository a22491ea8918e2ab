namespace Solverex.Graphics.ShadowGUI;
using Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// The outcome of one frame, telling the host loop when the surface needs another frame.
/// </summary>
/// <param name="Painted">Whether the handler issued any draw calls this frame.</param>
/// <param name="Damage">The dirty region of the surface the handler reported.</param>
/// <param name="WantsAnotherFrame">Whether the surface is still animating or carries unresolved layout.</param>
/// <param name="Cursor">The cursor to show while the pointer rests inside the surface.</param>
/// <param name="ExitRequested">Whether the handler asked the host to close.</param>
/// <param name="SecondsUntilNextFrame">How long an otherwise idle host may wait before painting again; zero means there is no such deadline.</param>
public readonly record struct FrameResult( bool Painted , RectI Damage , bool WantsAnotherFrame , CursorSpec Cursor , bool ExitRequested , float SecondsUntilNextFrame = 0f );
