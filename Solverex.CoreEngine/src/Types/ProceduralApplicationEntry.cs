namespace Solverex.CoreEngine.Types
{
    /// <summary>
    /// Top-level procedural entry name.
    /// </summary>
    public static class ProceduralApplicationEntry
    {
        /// <summary>
        /// A const is copied into callers at compile time, so changing it needs them rebuilt.
        /// </summary>
        public const string Name = "Start";
    }
}
