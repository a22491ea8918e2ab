using System;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>Describes one render pass of a viewport: its bounds, size in pixels, delta and native target.</summary>
    public readonly struct ViewportPass
    {
        /// <summary>Initialises the pass.</summary>
        public ViewportPass(Viewport3D viewport, ViewportSurfaceKind surface, RectI surfaceBounds, int x, int y, int width, int height, float deltaSeconds, nint nativeTarget, Func<string, nint>? getProcAddress = null)
        {
            // GetProcAddress may be null; the constructor sets it to null by default.
            GetProcAddress = getProcAddress;
            Viewport = viewport;
            Surface = surface;
            SurfaceBounds = surfaceBounds;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            DeltaSeconds = deltaSeconds;
            NativeTarget = nativeTarget;
        }

        /// <summary>The widget that owns the source.</summary>
        public Viewport3D Viewport { get; }

        /// <summary>The rendering backend.</summary>
        public ViewportSurfaceKind Surface { get; }

        /// <summary>The drawing surface covered by the viewport's render region.</summary>
        public RectI SurfaceBounds { get; }

        /// <summary>The viewport origin within the render region.</summary>
        public int X { get; }

        /// <summary>The viewport origin within the render region.</summary>
        public int Y { get; }

        /// <summary>The viewport width in pixels.</summary>
        public int Width { get; }

        /// <summary>The viewport height in pixels.</summary>
        public int Height { get; }

        /// <summary>The time since the previous frame.</summary>
        public float DeltaSeconds { get; }

        /// <summary>The native target the source should render into, or zero for a software frame.</summary>
        public nint NativeTarget { get; }

        /// <summary>Resolves native graphics symbols for the selected backend.</summary>
        public Func<string, nint>? GetProcAddress { get; }

        /// <summary>The viewport aspect ratio.</summary>
        public float AspectRatio => Height > 0 ? Width / (float)Height : 1f;
    }

    /// <summary>Origin and current position of a drag, with the delta since the previous move.</summary>
    public readonly struct ViewportDrag
    {
        internal ViewportDrag(PointerButton button, Vector2 origin, Vector2 point, Vector2 delta)
        {
            Button = button;
            Origin = origin;
            Point = point;
            Delta = delta;
        }

        /// <summary>The button held.</summary>
        public PointerButton Button { get; }

        /// <summary>Where the drag began.</summary>
        public Vector2 Origin { get; }

        /// <summary>The pointer position.</summary>
        public Vector2 Point { get; }

        /// <summary>Movement since the previous move.</summary>
        public Vector2 Delta { get; }

        /// <summary>Movement since the drag began.</summary>
        public Vector2 Total => Point - Origin;
    }
}
