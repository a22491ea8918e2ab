using System;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The accessibility state flags an element reports: what the platform's accessibility
/// interface sees about a control beyond its role and name.
///
/// The values are shared across every renderer: the UI Automation interface maps each flag to
/// its UIA property (IsEnabled, HasKeyboardFocus, ToggleToggleState, SelectionItemIsSelected,
/// …). A <see cref="None"/> state is not shipped at all — most controls keep the role's default
/// behaviour, so the shipped control stays minimal.
/// </summary>
[Flags]
public enum AccessibleState
{
    /// <summary>No state flags: the element is conventional.</summary>
    None = 0,

    /// <summary>The element is disabled; the platform reports UIA <c>IsEnabled = false</c>.</summary>
    Disabled = 1 << 0,

    /// <summary>The element owns keyboard focus; the platform has focus on it.</summary>
    Focused = 1 << 1,

    /// <summary>The element is focusable (a button can be reached through Tab navigation).</summary>
    Focusable = 1 << 2,

    /// <summary>A checkbox/switch is on; reported alongside the role for light-tier backends.</summary>
    Checked = 1 << 3,

    /// <summary>
    /// A tri-state checkbox is partially checked (Checked + Mixed), for example to model
    /// "partially selected" rows.
    /// </summary>
    Mixed = 1 << 4,

    /// <summary>The element belongs to a selection (list-item selection).</summary>
    Selected = 1 << 5,

    /// <summary>The element is read-only (text fields shown without editing chrome).</summary>
    ReadOnly = 1 << 6,

    /// <summary>
    /// The control currently has its expansion surface open: a list's dropdown, a combo box's
    /// list, a split button's menu, a color swatch's palette, a date field's calendar. Backends
    /// announce that surface and remove it from the tree once it closes.
    /// </summary>
    Expanded = 1 << 7,

    /// <summary>
    /// The element is an accepting drag target right now: a drop is live while a drag the
    /// element can take over sits on it, so the interface adds the "drop here" hint (HTML's
    /// <c>aria-dropeffect</c>). Not part of the shipped states — focus cannot draw the hint, so
    /// the driver stamps this flag onto one element without mutating the immutable tree; an
    /// application's own accessibility data can request it on any element during a drag.
    /// </summary>
    DropTarget = 1 << 8,
}
