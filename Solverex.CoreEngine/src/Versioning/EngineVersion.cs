namespace Solverex.CoreEngine.Versioning;

// <summary>
// Version <c>Zora - Parcel NExT</c>
// v0.0.1: Initialization. 2024.01 - 2024.02.
// v0.0.2: Service class implementation; Tranquility. 2024.02 - 2024.03.
// v0.0.3: Ama runtime engine. 2024.03 - Now.
// </summary>
public static class EngineVersion
{
    /// <summary>
    /// Changelog repeats the version history from the summary above, so edit both together.
    /// </summary>
    public static readonly string Version = "Zora - Parcel.NExT v0.0.3 (Build: 2024.03)";
    public static readonly string Changelog = "Zora - Parcel NExT\nv0.0.1: Initialization. 2024.01 - 2024.02.\nv0.0.2: Service class implementation; Tranquility. 2024.02 - 2024.03.\nv0.0.3: Ama runtime engine. 2024.03 - Now.";
}
