namespace Solverex.Graphics.ShadowGUI;

/// <summary>Cross-host platform conventions used by shortcuts and keyboard text.</summary>
internal static class Platform
{
	/// <summary><see langword="true"/> on macOS and iOS hosts, where the Command key is the primary modifier.</summary>
	public static bool UsesCommandKey =>
		OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() || OperatingSystem.IsIOS();
}
