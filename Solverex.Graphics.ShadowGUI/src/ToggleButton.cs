namespace Solverex.Graphics.ShadowGUI;

using System;
using Solverex.Multimedia.Image;

/// <summary>
/// A latching button: each click flips <see cref="IsChecked"/>, and a checked button is drawn
/// pressed in the primary tint.
/// </summary>
public class ToggleButton : Button
{
    private bool _checked;

    public ToggleButton(string text, Icon icon) : base(text)
    {
        Icon = icon;
    }

    protected override AccessibleRole DefaultRole => AccessibleRole.ToggleButton;

    public override AccessibleState AccessibleState => base.AccessibleState | (_checked ? AccessibleState.Checked : 0);

    /// <summary>
    /// Setting it in code raises <see cref="CheckedChanged"/> as a click does, whenever the value
    /// actually changes.
    /// </summary>
    public bool IsChecked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            InvalidateVisual();
            CheckedChanged?.Invoke(value);
        }
    }

    public event Action<bool>? CheckedChanged;

    /// <summary>
    /// False makes a click on a checked button do nothing, so a set of them behaves like radio
    /// buttons.
    /// </summary>
    public bool AllowUncheck { get; set; } = true;

    protected override void OnActivated()
    {
        // The toggle happens before Click is raised, so Click handlers read the new state.
        if (_checked && !AllowUncheck) return;
        IsChecked = !_checked;
    }

    protected override (ColorElement Face, ColorElement Edge, ColorElement Labels) Resolve(Palette colors, bool enabled)
    {
        if (!_checked || !enabled)
        {
            return base.Resolve(colors, enabled);
        }
        // Every variant reads the same when checked: the soft primary face, edged and labelled in
        // the primary colour.
        return (colors.PrimarySoft, colors.Primary, colors.Primary);
    }
}
