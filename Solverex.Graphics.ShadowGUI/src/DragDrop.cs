using System;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// What a drag is allowed to do, and — once dropped — what the drop actually did. Bit flags, so
    /// the sets compose (a source may offer Copy and Move).
    /// </summary>
    [Flags]
    public enum DragEffects
    {
        /// <summary>
        /// Bit flags: the allowed effects and the effect actually performed use the same set. None
        /// means the drop is refused or nothing happened.
        /// </summary>
        None = 0,
        Copy = 1,
        Move = 2,
        Link = 4,
        /// <summary>
        /// All is the union of the three single effects. It must be extended if another effect is
        /// added.
        /// </summary>
        All = Copy | Move | Link,
    }

    /// <summary>
    /// The MIME-shaped vocabulary of drag kinds, so that unrelated views agree about what a
    /// payload holds without having to reference each other.
    /// </summary>
    public static class DragFormats
    {
        /// <summary>
        /// Both the source and the target compare these strings, so a changed value stops earlier
        /// payloads from matching.
        /// </summary>
        public const string Text = "text/plain";
        public const string Uri = "text/uri-list";
        /// <summary>
        /// Formats not registered with MIME use the "x-" prefix.
        /// </summary>
        public const string Image = "image/x-pixelimage";
        public const string Widget = "application/x-shadowgui-widget";
    }
}
