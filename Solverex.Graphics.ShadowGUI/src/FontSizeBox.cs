using System.Globalization;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A font-size picker: a numeric entry paired with a dropdown of standard
/// sizes. Typing or picking a size raises <see cref="SizeCommitted"/>;
/// setting <see cref="Size"/> from code does not.
/// </summary>
public sealed class FontSizeBox : StackPanel
{
    /// <summary>
    /// Ascending; this is the default for Sizes and the menu's entries. Note 10.5 is the only
    /// fractional entry.
    /// </summary>
    public static readonly float[] StandardSizes = [6, 7, 8, 9, 10, 10.5f, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96];

    private readonly TextBox _field = new("") { Placeholder = "", AccessibleName = "Font size" };
    private readonly IconButton _chevron;
    private float? _size;

    public float Minimum { get; set; } = 2;
    public float Maximum { get; set; } = 999;
    /// <summary>The dropdown's entries, ascending. Defaults to <see cref="StandardSizes"/>.</summary>
    public IReadOnlyList<float> Sizes { get; set; } = StandardSizes;

    public FontSizeBox(float? size = null) : base(Orientation.Horizontal)
    {
        VerticalAlignment = VerticalAlignment.Middle;
        _field.Width = 46;
        _field.Tooltip = "Font size";
        _field.Submitted += _ => Commit();
        _field.EditingFinished += _ => Commit();
        _chevron = new IconButton(Icon.ChevronDown, OpenList, "Font size") { Variant = ButtonVariant.Subtle };
        Items.Add(_field);
        Items.Add(_chevron);
        Size = size;
    }

    /// <summary>The bound size in layout units, or null when it isn't determinable.</summary>
    public float? Size
    {
        get => _size;
        set
        {
            // Unchanged values skip rewriting the field, so a host re-binding the same size
            // doesn't clobber text mid-edit.
            if (_size == value) return;
            _size = value;
            _field.Text = value is { } s ? Format(s) : string.Empty;
        }
    }

    /// <summary>Fires when the user commits a size by typing or picking; typed sizes are clamped to the box range.</summary>
    public event Action<float>? SizeCommitted;

    /// <summary>
    /// "0.##" drops trailing zeros: 12 formats as "12", 10.5 as "10.5" (decimal mark per current
    /// culture).
    /// </summary>
    public static string Format(float size) =>
        size.ToString("0.##", CultureInfo.CurrentCulture);

    private void Commit()
    {
        // Submitted and EditingFinished can both fire for one edit, so Commit can run twice; the
        // second run reparses the already formatted text.
        string text = _field.Text.Trim();
        if (text.Length == 0)
        {
            _field.Text = _size is { } s ? Format(s) : string.Empty;
            return;
        }
        // Current culture is tried first, so "10,5" in a comma-decimal culture is 10.5; invariant
        // is the fallback for "10.5" typed there.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out float value)
            && !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            // Unparsable input reverts to the binding rather than committing garbage.
            _field.Text = _size is { } s ? Format(s) : string.Empty;
            return;
        }
        // e.g. 1500 clamps to 999 and 0 to 2, and the clamped value is what gets written back and
        // reported.
        float clamped = Math.Clamp(value, Minimum, Maximum);
        _size = clamped;
        _field.Text = Format(clamped);
        SizeCommitted?.Invoke(clamped);
    }

    private void OpenList()
    {
        ShadowContext? context = App?.Context;
        if (context is null) return;
        var items = new List<MenuItem>(Sizes.Count);
        foreach (float size in Sizes)
        {
            // Picking a size sets Size (no event) then raises SizeCommitted itself, unclamped
            // against Minimum/Maximum.
            float captured = size;
            items.Add(new MenuItem(Format(size), () =>
            {
                Size = captured;
                SizeCommitted?.Invoke(captured);
            })
            { IsChecked = _size is { } s && Math.Abs(s - size) < 0.01f });
        }
        var overlay = new MenuOverlay(items) { Anchor = Bounds, Placement = PopupPlacement.Below };
        context.OpenOverlay(overlay);
    }
}
