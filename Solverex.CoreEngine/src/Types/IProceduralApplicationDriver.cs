namespace Solverex.CoreEngine.Types
{
    /// <summary>
    /// Runs top-level procedural applications.
    /// </summary>
    public interface IProceduralApplicationDriver
    {
        /// <summary>
        /// The application is passed as object, so callers get no compile-time type check.
        /// </summary>
        void RunApplication(object application);
    }
}
