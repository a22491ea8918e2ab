using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.ShadowGUI;
using Solverex.Multimedia.Image;
using System;
using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>A two-part colour control: the button face shows the current colour and applies it, and its
    /// attached dropdown lists recent and preset colours plus "Custom colour…".</summary>
    public sealed class ColorSplitButton : SplitButton
    {
        private ColorElement _color;
        private readonly List<ColorElement> _recent = new List<ColorElement>();

        public ColorSplitButton(Icon icon, ColorElement initial, string tooltip = null) : base("", null)
        {
            Icon = icon;
            _color = initial;
            Tooltip = tooltip;
            Variant = ButtonVariant.Subtle;
            // The face applies the current colour without changing it and without adding it to the
            // recent list.
            Click += () => ColorApplied?.Invoke(_color);
            PrepareMenu = Fill;
        }

        /// <summary>The current colour shown on the button face (a transparent colour shows "none").</summary>
        public ColorElement Color
        {
            get => _color;
            set
            {
                // Setting an equal colour neither redraws nor raises ColorChanged.
                if (_color != value)
                {
                    _color = value;
                    InvalidateVisual();
                    ColorChanged?.Invoke(value);
                }
            }
        }

        /// <summary>Preset swatches (name and colour) listed in the dropdown. Defaults to a common set.</summary>
        public IReadOnlyList<(string Name, ColorElement Color)> Swatches { get; set; }

        /// <summary>When set, the dropdown opens the full colour picker overlay with this palette
        /// rather than the plain list of presets. The button face stays the default action.</summary>
        public ColorPalette SwatchPalette { get; set; }

        /// <summary>Whether the dropdown offers a "no colour" entry that picks <see cref="Colors.Transparent"/>.</summary>
        public bool AllowsNone { get; set; }

        /// <summary>Label of the "no colour" entry when <see cref="AllowsNone"/> is set.</summary>
        public string NoneText { get; set; } = "No colour";

        /// <summary>Raised when the user picks a colour to apply (from the dropdown or "Custom…").</summary>
        public event Action<ColorElement> ColorApplied;

        /// <summary>Raised when <see cref="Color"/> changes.</summary>
        public event Action<ColorElement> ColorChanged;

        /// <summary>
        /// Records a colour as most recently used. The list is newest first and holds at most eight
        /// entries.
        /// </summary>
        public void Remember(ColorElement color)
        {
            // Removing any existing equal entry before inserting keeps the list free of duplicates
            // and moves a reused colour to the front. If the count goes past eight, the oldest
            // entries at the end are dropped.
            _recent.Remove(color);
            _recent.Insert(0, color);
            if (_recent.Count > 8) _recent.RemoveRange(8, _recent.Count - 8);
        }

        private void Apply(ColorElement color)
        {
            Color = color;
            // Transparent ("no colour") is never added to the recent list, but it is still applied
            // and raised.
            if (color.Alpha != 0) Remember(color);
            ColorApplied?.Invoke(color);
        }

        private void Fill(List<MenuItem> items)
        {
            items.Clear();
            if (_recent.Count > 0)
            {
                items.Add(new MenuItem("Recent") { IsEnabled = false });
                foreach (var c in _recent)
                {
                    // A fresh local for each entry so that each menu action applies its own
                    // colour.
                    var captured = c;
                    items.Add(new MenuItem(NameOf(captured), () => Apply(captured)));
                }
                items.Add(MenuItem.Separator());
            }
            foreach (var (name, color) in Swatches ?? DefaultSwatches)
            {
                var captured = color;
                // Only preset swatches show a check mark for the current colour. Recent entries do
                // not.
                items.Add(new MenuItem(name, () => Apply(captured)) { IsChecked = captured == _color });
            }
            // The "no colour" entry is inserted at index 0 after the list is built. The separator
            // goes in first, so the entry ends up above it, ahead of the recent colours.
            if (AllowsNone) { items.Insert(0, MenuItem.Separator()); items.Insert(0, new MenuItem(NoneText, () => Apply(Colors.Transparent))); }
            items.Add(MenuItem.Separator());
            items.Add(new MenuItem("Custom colour…", OpenPicker));
        }

        // With a swatch palette the dropdown raises the picker overlay instead of the attached menu;
        // the face stays the default-action side of the split button.
        public override void OpenDropDown(ShadowContext context)
        {
            // With no swatch palette, the attached menu that Fill builds is shown. With one, the
            // picker replaces the menu entirely.
            if (SwatchPalette is null) { base.OpenDropDown(context); return; }
            OpenPicker();
        }

        private void OpenPicker()
        {
            // Does nothing while the button is not attached to an app context.
            if (App?.Context is not { } host) return;
            var picker = new ColorPickerOverlay(_color, supportsAlpha: false)
            {
                Anchor = SurfaceBounds, Placement = PopupPlacement.Below, Swatches = SwatchPalette,
                NoneText = AllowsNone ? NoneText : null,
            };
            var opened = _color;
            var chosen = _color;
            bool cleared = false;
            picker.ColorChanged += c => chosen = c;
            // Close runs before Apply, so Closed sees cleared already set and skips its own Apply.
            picker.NoneChosen += () => { cleared = true; picker.Close(); Apply(Colors.Transparent); };
            // Applies only when the picker was not cleared and the colour differs from the one it
            // opened with, so dismissing the picker without a change raises nothing. The cleared
            // flag stops a second Apply after NoneChosen has closed the picker.
            picker.Closed += () => { if (!cleared && chosen != opened) Apply(chosen); };
            host.OpenOverlay(picker);
        }

        private static string NameOf(ColorElement color)
        {
            // A colour that matches a default swatch is shown by that swatch's name; any other
            // colour is shown as upper-case hex. Custom Swatches names are not used here.
            foreach (var (name, c) in DefaultSwatches) if (c == color) return name;
            return color.ToHex().ToUpperInvariant();
        }

        protected override void DrawCore(ShadowPainter painter)
        {
            base.DrawCore(painter);
            // A strip under the face showing the current colour ("no colour" as a crossed-out outline).
            var face = MainBounds;
            float stripW = MathF.Round(painter.Metrics.IconSize * 0.9f);
            // The strip is at least 3 px tall. At scale 2 it is 6 px, and it sits 8 px above the
            // bottom of the face.
            float stripH = MathF.Max(3, MathF.Round(3 * painter.Metrics.Scale));
            var strip = RectF.FromXYWH(face.MidX - stripW * 0.5f, face.Bottom - stripH - MathF.Round(4 * painter.Metrics.Scale), stripW, stripH);
            // Any colour with zero alpha is drawn as "none": an outline with a diagonal line from
            // bottom-left to top-right.
            if (_color.Alpha == 0)
            {
                painter.StrokeRect(strip, painter.Colors.BorderStrong, 1);
                painter.StrokeLine(new System.Numerics.Vector2(strip.Left, strip.Bottom), new System.Numerics.Vector2(strip.Right, strip.Top), painter.Colors.Danger, 1);
            }
            else
            {
                painter.FillRect(strip, _color);
                painter.StrokeRect(strip, painter.Colors.Border, 1);
            }
        }

        /// <summary>The palette shown when no <see cref="Swatches"/> are supplied.</summary>
        public static IReadOnlyList<(string Name, ColorElement Color)> DefaultSwatches { get; } =
        [
            ("Black", ColorElement.FromRgb(0, 0, 0)),
            ("Dark grey", ColorElement.FromRgb(68, 68, 68)),
            ("Grey", ColorElement.FromRgb(128, 128, 128)),
            ("Light grey", ColorElement.FromRgb(204, 204, 204)),
            ("White", ColorElement.FromRgb(255, 255, 255)),
            ("Yellow", ColorElement.FromRgb(255, 255, 0)),
            ("Gold", ColorElement.FromRgb(255, 191, 0)),
            ("Orange", ColorElement.FromRgb(255, 128, 0)),
            ("Brick", ColorElement.FromRgb(255, 64, 0)),
            ("Red", ColorElement.FromRgb(255, 0, 0)),
            ("Magenta", ColorElement.FromRgb(191, 0, 255)),
            ("Purple", ColorElement.FromRgb(128, 0, 128)),
            ("Indigo", ColorElement.FromRgb(85, 48, 141)),
            ("Blue", ColorElement.FromRgb(0, 0, 255)),
            ("Teal", ColorElement.FromRgb(0, 128, 128)),
            ("Green", ColorElement.FromRgb(0, 128, 0)),
            ("Lime", ColorElement.FromRgb(129, 212, 26)),
        ];
    }
}
