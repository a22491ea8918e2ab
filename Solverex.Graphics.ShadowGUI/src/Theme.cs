using System;

namespace Solverex.Graphics.ShadowGUI
{
	/// <summary>
	/// An immutable bundle of palette, metrics, typography and motion. Controls resolve their
	/// appearance from a theme rather than hard-coding values.
	/// </summary>
	public sealed record Theme
	{
		/// <summary>Display name of the theme, e.g. "Skylight Dark".</summary>
		public required string Name { get; init; }
		/// <summary>Whether the palette is a dark-background palette.</summary>
		public required bool IsDark { get; init; }
		/// <summary>The color palette.</summary>
		public required Palette Colors { get; init; }
		/// <summary>Geometric metrics — radii, sizes and padding.</summary>
		public required Metrics Metrics { get; init; }
		/// <summary>Text styles.</summary>
		public required Typography Typography { get; init; }
		/// <summary>Animation durations and easings.</summary>
		public required Motion Motion { get; init; }

		/// <summary>The default Skylight light theme.</summary>
		public static Theme Skylight()
		{
			// Each call builds a new theme from fresh palette, metrics, typography and motion
			// values.
			return new Theme() {
				Name = "Skylight", IsDark = false,
				Colors = Palette.SkylightLight(), Metrics = Metrics.Default(),
				Typography = Typography.Default(), Motion = Motion.Default(),
			};
		}

		/// <summary>The Skylight dark theme.</summary>
		public static Theme SkylightDark()
		{
			// Shares default metrics, typography and motion with Skylight; only the palette and
			// IsDark differ.
			return new Theme() {
				Name = "Skylight Dark", IsDark = true,
				Colors = Palette.SkylightDark(), Metrics = Metrics.Default(),
				Typography = Typography.Default(), Motion = Motion.Default(),
			};
		}

		/// <summary>
		/// A high-contrast theme — stronger borders and thicker focus ring, no animation.
		/// Dark by default.
		/// </summary>
		public static Theme HighContrast(bool dark = true)
		{
			// Only border, focus ring and radii change; control heights, padding and gaps stay at
			// the default metrics.
			Metrics metrics = Metrics.Default() with {
				BorderWidth = 2f,
				FocusWidth = 3f,
				Radius = 4f,
				RadiusSmall = 3f,
			};
			// Motion.None() turns off animation whichever palette is picked; the name and IsDark
			// follow the dark flag.
			return new Theme() {
				Name = dark ? "High Contrast Dark" : "High Contrast Light", IsDark = dark,
				Colors = dark ? Palette.HighContrastDark() : Palette.HighContrastLight(),
				Metrics = metrics, Typography = Typography.Default(), Motion = Motion.None(),
			};
		}

		/// <summary>
		/// A more compact variant — smaller control heights, padding and gaps, for dense tool UIs.
		/// </summary>
		public Theme Compact()
		{
			// Fixed amounts are subtracted from whatever the current values are, so compacting
			// twice shrinks again and appends " Compact" twice. A default body size of, say, 13
			// becomes 12.
			return this with {
				Name = $"{Name} Compact",
				Typography = Typography with {
					Body = Typography.Body - 1f,
					Caption = Typography.Caption - 1f,
					Title = Typography.Title - 2f,
				},
				Metrics = Metrics with {
					ControlHeight = Metrics.ControlHeight - 5f,
					ControlHeightSmall = Metrics.ControlHeightSmall - 4f,
					ControlHeightLarge = Metrics.ControlHeightLarge - 5f,
					PaddingX = Metrics.PaddingX - 2f,
					PaddingY = Metrics.PaddingY - 2f,
					Gap = Metrics.Gap - 2f,
					PanelPadding = Metrics.PanelPadding - 4f,
					RowHeight = Metrics.RowHeight - 5f,
				},
			};
		}

		/// <summary>
		/// Scales the type and metrics by a factor — for HiDPI or an accessibility text-size step.
		/// Palette and motion are untouched.
		/// </summary>
		public Theme Scaled(float factor)
		{
			// Factors within 0.001 of 1 return this same instance rather than a copy, so no " ×1"
			// suffix is added to the name and nothing is reallocated.
			if (MathF.Abs(factor - 1f) < 0.001f) return this;
			// Name uses at most two decimals, so a factor of 1.25 gives "Skylight ×1.25" and 1.333
			// gives "Skylight ×1.33".
			return this with {
				Name = $"{Name} ×{factor:0.##}",
				Typography = Typography.Scaled(factor),
				Metrics = Metrics.Scaled(factor),
			};
		}
	}
}
