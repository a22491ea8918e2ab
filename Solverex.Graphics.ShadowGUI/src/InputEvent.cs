/*
 * Input and window events are modelled as nested sealed records that derive from one abstract
 * record, so a consumer can switch on the concrete type. The pointer move, press, release and
 * cancel records carry a PointerId outside their positional parameters, so it can only be set
 * through an object initializer.
 */
using System.Numerics;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// Being abstract, this record cannot be created directly, and only its derived records are
    /// ever raised.
    /// </summary>
    public abstract record InputEvent
    {
        public sealed record PointerMoved(Vector2 Position, KeyModifiers Modifiers = KeyModifiers.None, StylusState? Stylus = null) : InputEvent
        {
            /// <summary>
            /// Defaults to 0 unless set with an initializer; the synthesized record equality
            /// includes it, so two moves at the same position with different ids compare unequal.
            /// </summary>
            public int PointerId { get; init; }
        }

        public sealed record PointerPressed(Vector2 Position, PointerButton Button, KeyModifiers Modifiers = KeyModifiers.None, StylusState? Stylus = null) : InputEvent
        {
            public int PointerId { get; init; }
        }

        public sealed record PointerReleased(Vector2 Position, PointerButton Button, KeyModifiers Modifiers = KeyModifiers.None, StylusState? Stylus = null) : InputEvent
        {
            public int PointerId { get; init; }
        }

        public sealed record PointerCancelled(Vector2 Position) : InputEvent
        {
            public int PointerId { get; init; }
        }

        /// <summary>
        /// Has no members, so any two instances compare equal.
        /// </summary>
        public sealed record PointerExited : InputEvent;

        public sealed record Scrolled(Vector2 Position, float DeltaX, float DeltaY, KeyModifiers Modifiers = KeyModifiers.None) : InputEvent;

        public sealed record KeyPressed(ShadowKey Key, KeyModifiers Modifiers, bool IsRepeat = false) : InputEvent;

        public sealed record KeyReleased(ShadowKey Key, KeyModifiers Modifiers) : InputEvent;

        public sealed record TextEntered(string Text) : InputEvent;

        public sealed record PreeditSet(string Text, int? CursorPosition = null) : InputEvent;

        public sealed record CompositionCommitted(string Text) : InputEvent;

        public sealed record SurfaceResized(int Width, int Height) : InputEvent;

        public sealed record WindowFocusChanged(bool Focused) : InputEvent;

        public sealed record CloseRequested : InputEvent;

        /// <summary>
        /// Record equality compares the Paths array by reference, so equal path contents in
        /// separate arrays do not make two events equal.
        /// </summary>
        public sealed record FilesDropped(Vector2 Position, string[] Paths) : InputEvent;

        public sealed record FilesDragOver(Vector2 Position, string[] Paths) : InputEvent;

        public sealed record FilesDragLeave : InputEvent;

        public sealed record ScaleChanged(float Scale) : InputEvent;

        public sealed record SafeAreaChanged(Thickness Insets) : InputEvent;

        public sealed record GamepadConnected(int Index, string Name, int ButtonCount, int AxisCount) : InputEvent;

        public sealed record GamepadDisconnected(int Index) : InputEvent;

        public sealed record GamepadButtonPressed(int Index, int Button) : InputEvent;

        public sealed record GamepadButtonReleased(int Index, int Button) : InputEvent;

        public sealed record GamepadAxisMoved(int Index, GamepadAxis Axis, float Position) : InputEvent;
    }
}
