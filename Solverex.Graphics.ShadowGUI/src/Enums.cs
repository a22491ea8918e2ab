using System;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>Window position on visual display.</summary>
    public enum WindowState { Normal, Minimized, Maximized, FullScreen }

    /// <summary>How a control's size is expressed in a layout.</summary>
    public enum GridUnit { Auto, Pixel, ThemeUnit, Star }

    /// <summary>What kind of edit a change to a text was.</summary>
    public enum EditKind { Typing, Deleting, Other }

    /// <summary>A column of a file listing.</summary>
    public enum FileColumn { Name, Size, Kind, Modified, Attributes }

    /// <summary>What a file dialog is asked for.</summary>
    public enum FileDialogMode { Open, Save, PickFolder }

    /// <summary>What the hosting platform is able to do.</summary>
    [Flags]
    public enum HostCapabilities
    {
        /// <summary>
        /// The values are distinct powers of two, so any set of capabilities fits one integer and
        /// is tested with a bitwise AND. None (zero) means the host offers none of them.
        /// </summary>
        None = 0,
        Resizable = 1,
        Clipboard = 2,
        Cursor = 4,
        NativeFileDialogs = 8,
        FileDrop = 16,
        /// <summary>
        /// 32 is assigned to no member here, so the named flags alone never produce that bit.
        /// </summary>
        AsyncWake = 64,
        MultipleWindows = 128,
        /// <summary>
        /// This flag shares its name with the WindowState enum. Inside this type, the name means
        /// the flag.
        /// </summary>
        WindowState = 256,
        ContinuousRendering = 512,
        DragOver = 1024,
        InputMethod = 2048,
        CustomCursor = 4096,
        Stylus = 8192,
        WindowPosition = 16384,
        Gamepad = 32768,
        MultiTouch = 65536,
        Lifecycle = 131072,
        /// <summary>
        /// Any new capability needs a fresh power of two; reusing a bit would make two capabilities
        /// indistinguishable.
        /// </summary>
        LogicalSize = 262144,
    }

    /// <summary>How the lines of a paragraph are aligned.</summary>
    public enum ParagraphAlign { Left, Center, Right, Justify }

    /// <summary>Which pointer button an event concerns.</summary>
    public enum PointerButton { Left, Right, Middle, X1, X2 }

    /// <summary>Where a popup opens relative to its anchor.</summary>
    public enum PopupPlacement { Below, Above, Right, Left, Center, AtPoint }

    /// <summary>Which marker of a ruler is concerned.</summary>
    public enum RulerMarker { None, FirstLineIndent, StartIndent, EndIndent, ContentStart, ContentEnd, TabStop }

    /// <summary>How a ruler's tab stop aligns text.</summary>
    public enum RulerTabKind { Left, Centre, Right, Decimal }

    /// <summary>The unit a ruler measures in.</summary>
    public enum RulerUnit { Inches, Centimetres, Millimetres, Picas, Points, Pixels }

    /// <summary>Where a value shown on a ruler comes from.</summary>
    public enum RulerValueOrigin { Direct, Style, List }

    /// <summary>How one screen replaces another.</summary>
    public enum ScreenTransition { None, Fade, SlideLeft, SlideRight, SlideUp, SlideDown, SlideHorizontal, SlideVertical }

    /// <summary>When a scroll bar is shown.</summary>
    public enum ScrollMode { Auto, Always, Hidden, Disabled }

    /// <summary>How many items can be selected.</summary>
    public enum SelectionMode { None, Single, Extended }

    /// <summary>Which kind of device produced stylus input.</summary>
    public enum StylusKind { Pen, Eraser, Touch, Mouse }

    /// <summary>Where a text box places its text vertically.</summary>
    public enum TextBoxAnchor { Top, Middle, Bottom }

    /// <summary>Which kind of list a paragraph belongs to.</summary>
    public enum TextListKind { None, Bulleted, Numbered }

    /// <summary>What happens to text that does not fit.</summary>
    public enum TextOverflow { Ellipsis, Clip, Wrap }

    /// <summary>The kind of a toast notification.</summary>
    public enum ToastKind { Info, Success, Warning, Error }

    /// <summary>Where toast notifications appear.</summary>
    public enum ToastPosition { BottomRight, BottomLeft, BottomCenter, TopRight, TopLeft, TopCenter }
}
