namespace Solverex.Core.Helpers
{
    public enum LaunchType
    {
        /// <summary>
        /// Later members number on from zero, so reordering them changes their stored values.
        /// </summary>
        Executable = 0,
        DiskLocation,
        URL,
        Verbatim // This option should only be used if the above options are not suitable for the app to be lauched
    }
}
