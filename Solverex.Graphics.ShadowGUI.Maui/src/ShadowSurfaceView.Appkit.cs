using Solverex.Graphics.Canvas;
using Microsoft.Maui.ApplicationModel;
using Single = float;

namespace Solverex.Graphics.ShadowGUI.Maui;

public sealed partial class ShadowSurfaceView
{
}
