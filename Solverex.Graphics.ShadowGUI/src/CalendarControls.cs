using System;
using System.Globalization;
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A month-calendar widget: a header with previous/next arrows around a month/year label,
/// a row of weekday names and a six-row month grid. The arrows and the mouse wheel page
/// through months; ← → ↑ ↓, PageUp/PageDown and Home/End move the selection over dates,
/// and a single selection is kept in <see cref="SelectedDate"/> (raising
/// <see cref="SelectionChanged"/>). Weekday headers come from
/// <c>CultureInfo.DateTimeFormat.AbbreviatedDayNames</c> rotated to the week start, and the
/// header label uses the <see cref="Strings"/> `shadow.control.calendarMonthFormat` entry.
/// It stands alone as an inline widget and is the body of <see cref="DatePicker"/>'s popup.
/// </summary>
public class Calendar : Widget
{
    /// <summary>
    /// First day of the month being shown; every setter normalises to day 1, so the grid maths can
    /// take the weekday of this date as the weekday of the 1st.
    /// </summary>
    private DateOnly _displayMonth;
    private DateOnly? _selected;
    private SmoothValue _slide;
    /// <summary>
    /// Grid index (0..41) under the pointer, or -1 when the pointer is outside the grid or over a
    /// blank cell.
    /// </summary>
    private int _hoverDay = -1;

    // Header: month/year row (34pt tall) + a 22pt weekday row.
    private const float HeaderHeight = 34f;
    private const float WeekdayHeight = 22f;

    /// <inheritdoc />
    protected override AccessibleRole DefaultRole => AccessibleRole.Calendar;

    /// <inheritdoc />
    protected override string? DefaultAccessibleValue => _selected?.ToString("yyyy-MM-dd");

    /// <summary>Creates a calendar showing <paramref name="selected"/>'s month (or the current month), no selection by default.</summary>
    public Calendar(DateOnly? selected = null)
    {
        // The initial selection is assigned directly, so construction never raises
        // SelectionChanged.
        _selected = selected;
        DateOnly start = selected ?? DateOnly.FromDateTime(DateTime.Now);
        _displayMonth = new DateOnly(start.Year, start.Month, 1);
        Cursor = CursorKind.Hand;
    }

    /// <summary>The selected day, or <c>null</c> for none. Changing it raises <see cref="SelectionChanged"/>.</summary>
    public DateOnly? SelectedDate {
        get => _selected;
        set
        {
            // Setting the same value returns early, so no redraw and no SelectionChanged; this
            // also stops handlers that write the date back from looping.
            if (_selected == value)
            {
                return;
            }

            _selected = value;
            // Clearing to null leaves the shown month where it is.
            if (value is { } date)
            {
                // Selecting a day in a shown month keeps the month; selecting from elsewhere jumps to its month.
                _displayMonth = new DateOnly(date.Year, date.Month, 1);
            }

            InvalidateVisual();
            SelectionChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// The month being displayed, normalised to its first day.
    /// </summary>
    public DateOnly DisplayMonth {
        get => _displayMonth;
        set
        {
            // Any day of a month maps to its 1st, e.g. 2024-03-17 becomes 2024-03-01, so all days
            // of one month compare equal here and cause no redraw.
            DateOnly normalized = new(value.Year, value.Month, 1);
            if (_displayMonth == normalized)
            {
                return;
            }

            _displayMonth = normalized;
            InvalidateVisual();
        }
    }

    /// <summary>Earliest selectable day (inclusive), or <c>null</c> for unbounded.</summary>
    public DateOnly? MinimumDate { get; set; }

    /// <summary>Latest selectable day (inclusive), or <c>null</c> for unbounded.</summary>
    public DateOnly? MaximumDate { get; set; }

    /// <summary>
    /// Optional per-day predicate layered on top of <see cref="MinimumDate"/>/<see cref="MaximumDate"/>
    /// (e.g. weekday-only booking, blocked dates). Days failing it render at
    /// <see cref="Palette.DisabledText"/> and cannot be selected.
    /// </summary>
    public Func<DateOnly, bool>? IsDateSelectable { get; set; }

    /// <summary>
    /// Optional per-day marker source (e.g. "has appointments" in a real calendar); marked days
    /// show a small <see cref="Palette.Accent"/> dot under the number.
    /// </summary>
    public Func<DateOnly, bool>? HasMarker { get; set; }

    /// <summary>The first weekday of the week (column 0); defaults to the culture's <c>DateTimeFormat.FirstDayOfWeek</c>.</summary>
    public DayOfWeek? FirstDayOfWeek { get; set; }

    /// <summary>
    /// An explicit FirstDayOfWeek wins; otherwise the week start follows the culture in
    /// Strings.Culture, not the thread culture.
    /// </summary>
    private DayOfWeek WeekStart => FirstDayOfWeek ?? Strings.Culture.DateTimeFormat.FirstDayOfWeek;

    /// <summary>Raised when the selected day changes (to <c>null</c> when cleared).</summary>
    public event Action<DateOnly?>? SelectionChanged;

    /// <summary>Raised when a day is activated: a double click on a day, or Enter on the current selection.</summary>
    public event Action<DateOnly>? DateActivated;

    // The board navigates like a list: ←/→ walk days, ↓/↑ jump weeks (PageUp/PageDown and
    // Home/End walk months and bounds).
    /// <inheritdoc />
    public override bool IsInteractive => true;

    /// <inheritdoc />
    public override bool IsFocusable => true;

    private float CellSize => 32f;

    /// <inheritdoc />
    protected override SizeF MeasureCore(SizeF available)
    {
        // Seven 32pt cells plus 8pt padding on each side: 7 × 32 + 16 = 240pt wide.
        float width = (CellSize * 7f) + (2f * 8f);
        // Height is 34 + 22 + 6 × 32 + 12 = 260pt; six rows are always reserved so the size does
        // not change between months.
        return new SizeF(width, HeaderHeight + WeekdayHeight + (CellSize * 6f) + (2f * 6f));
    }

    private RectF GridBounds()
    {
        RectF content = ContentBounds;
        return RectF.FromLTRB(
            content.Left + 8f,
            content.Top + HeaderHeight + WeekdayHeight,
            content.Left + 8f + (CellSize * 7f),
            content.Top + HeaderHeight + WeekdayHeight + (CellSize * 6f));
    }

    /// <summary>Columns between column 0 (<see cref="WeekStart"/>) and the first day (0..6).</summary>
    private int LeadingBlanks()
    {
        // Adding 7 before the modulo keeps the result 0..6 even when the month's weekday number is
        // below WeekStart's. Example: the 1st on Sunday (0) with weeks starting Monday (1) gives
        // (0 - 1 + 7) % 7 = 6 blanks.
        return ((int)_displayMonth.DayOfWeek - (int)WeekStart + 7) % 7;
    }

    private RectF CellRect(int index)
    {
        RectF grid = GridBounds();
        // Cells are row-major: index 9 is row 1, column 2.
        int row = index / 7;
        int column = index % 7;
        return RectF.FromXYWH(grid.Left + (column * CellSize), grid.Top + (row * CellSize), CellSize, CellSize);
    }

    private DateOnly? DateAt(int index)
    {
        // Index 0 holds day 1 only when there are no blanks; with 6 blanks, index 6 is day 1 and
        // index 5 maps to day 0, which is rejected below.
        int day = index - LeadingBlanks() + 1;
        int daysInMonth = DateTime.DaysInMonth(_displayMonth.Year, _displayMonth.Month);
        // Cells before the 1st and after the last day are blank and return null; there are no
        // spill-over days from neighbouring months.
        if (day < 1 || day > daysInMonth)
        {
            return null;
        }

        return new DateOnly(_displayMonth.Year, _displayMonth.Month, day);
    }

    private bool CanSelect(DateOnly date)
    {
        // Both bounds are inclusive; a minimum later than the maximum makes every day
        // unselectable.
        if (MinimumDate is { } min && date < min)
        {
            return false;
        }

        if (MaximumDate is { } max && date > max)
        {
            return false;
        }

        // The predicate is only asked once both bounds pass; without one, every day inside the
        // bounds is selectable.
        return IsDateSelectable?.Invoke(date) ?? true;
    }

    /// <inheritdoc />
    public override bool Update(float deltaSeconds)
    {
        bool animating = base.Update(deltaSeconds);

        // Returning true keeps the frame loop running while the slide value is still moving.
        if (_slide.Step(deltaSeconds, this.Theme.Motion.GlideSpeed))
        {
            InvalidateVisual();
            animating = true;
        }

        return animating;
    }

    /// <inheritdoc />
    protected override void DrawCore(ShadowPainter painter)
    {
        Palette colors = painter.Colors;
        RectF content = ContentBounds;
        // Today is read on each draw, so the today ring moves at midnight on the next redraw.
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);

        // The month/year label between the two arrows (the widget shows no month names other than this one).
        RectF header = RectF.FromXYWH(content.Left, content.Top, content.Width, HeaderHeight);
        // The month label is formatted through a DateTime because the format string comes from
        // Strings and uses Strings.Culture for month names.
        string label = _displayMonth.ToDateTime(TimeOnly.MinValue).ToString(Strings["shadow.control.calendarMonthFormat"], Strings.Culture);
        // The label rect is narrowed by HeaderHeight on each side so the text stays clear of the
        // 20pt arrow boxes.
        painter.DrawText(label, header.Deflate(HeaderHeight, 0f),
            painter.Fonts.Get(TextScale.Body, FontWeight.SemiBold), colors.Text,
            HorizontalAlignment.Center, VerticalAlignment.Middle);
        painter.DrawIcon(Icon.ChevronLeft, PreviousRect(), colors.TextMuted, (1.6f));
        painter.DrawIcon(Icon.ChevronRight, NextRect(), colors.TextMuted, (1.6f));

        // Weekday headers: the culture's abbreviated names, rotated so the week opens on WeekStart.
        Font weekdayFont = painter.Fonts.Get(TextScale.Caption, FontWeight.Medium);
        RectF grid = GridBounds();
        string[] dayNames = Strings.Culture.DateTimeFormat.AbbreviatedDayNames;
        for (int column = 0; column < 7; column++)
        {
            // Column 0 shows WeekStart. Example: with Monday (1) as the start, column 6 shows (1 +
            // 6) % 7 = 0, Sunday, from AbbreviatedDayNames, which is indexed Sunday-first.
            int dayIndex = ((int)WeekStart + column) % 7;
            RectF cell = RectF.FromXYWH(grid.Left + (column * CellSize), grid.Top - WeekdayHeight, CellSize, WeekdayHeight);
            painter.DrawText(dayNames[dayIndex], cell, weekdayFont, colors.TextFaint,
                HorizontalAlignment.Center, VerticalAlignment.Middle);
        }

        // Day cells.
        Font dayFont = painter.Fonts.Get(TextScale.Body, FontWeight.Normal);
        // 42 = 6 rows × 7 columns; blank cells are skipped and get no background or hover.
        for (int index = 0; index < 42; index++)
        {
            DateOnly? date = DateAt(index);
            if (date is not { } day)
            {
                continue;
            }

            RectF cell = CellRect(index);
            RectF swatch = cell.CenteredSquare(CellSize - 6f);
            bool isSelected = _selected == day;
            bool isSelectable = CanSelect(day);
            bool isToday = day == today;

            // The order decides overlap: selection fill beats hover, and hover beats the today
            // ring. Hover is only drawn on selectable days.
            if (isSelected)
            {
                painter.FillCircle(swatch.Center, swatch.Width * 0.5f, colors.Primary);
            }
            else if (index == _hoverDay && isSelectable)
            {
                painter.FillCircle(swatch.Center, swatch.Width * 0.5f, colors.Hover);
            }
            else if (isToday)
            {
                painter.StrokeCircle(swatch.Center, swatch.Width * 0.5f,
                    colors.Primary.Fade(0.6f), 1.2f);
            }

            // Disabled text wins over every other state, so an out-of-range selected day still
            // draws as disabled.
            ColorElement textColor = !isSelectable ? colors.DisabledText : isSelected ? colors.OnPrimary : isToday ? colors.Primary : colors.Text;

            // Day numbers are ASCII digits rendered culture-agnostically (the host's own
            // culture would otherwise swap digits for the local numeral system).
            painter.DrawText(day.Day.ToString(CultureInfo.InvariantCulture), cell, dayFont, textColor,
                HorizontalAlignment.Center, VerticalAlignment.Middle);

            // Event marker dot under the number.
            if ((HasMarker?.Invoke(day) ?? false))
            {
                // On the selected day the dot uses OnPrimary so it stays visible over the Primary
                // fill.
                painter.FillCircle(new Vector2(cell.MidX, cell.Bottom - 4f), (2f), isSelected ? colors.OnPrimary : colors.Accent);
            }
        }

        if (IsFocused)
        {
            painter.DrawFocusRing(Bounds, new CornerRadius(painter.Metrics.Radius));
        }
    }

    private RectF PreviousRect()
    {
        RectF content = ContentBounds;
        return RectF.FromXYWH(content.Left + 6f, content.Top + (HeaderHeight * 0.5f) - 10f, 20f, 20f);
    }

    private RectF NextRect()
    {
        RectF content = ContentBounds;
        return RectF.FromXYWH(content.Right - 26f, content.Top + (HeaderHeight * 0.5f) - 10f, 20f, 20f);
    }

    /// <inheritdoc />
    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        int index = IndexAt(point);
        if (index == _hoverDay)
        {
            return;
        }

        _hoverDay = index;
        InvalidateVisual();
    }

    /// <inheritdoc />
    public override void OnPointerLeave(ShadowContext context)
    {
        if (_hoverDay < 0)
        {
            return;
        }

        _hoverDay = -1;
        InvalidateVisual();
    }

    /// <inheritdoc />
    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }

        // Arrows.
        if (PreviousRect().Inflate(4f).Contains(point))
        {
            // Arrow clicks only page the display; the selection stays as it is. The 4pt inflate
            // widens the 20pt hit box.
            DisplayMonth = _displayMonth.AddMonths(-1);
            return;
        }

        if (NextRect().Inflate(4f).Contains(point))
        {
            DisplayMonth = _displayMonth.AddMonths(1);
            return;
        }

        int index = IndexAt(point);
        if (index < 0)
        {
            return;
        }

        // Blank cells and days refused by CanSelect ignore clicks, so they neither select nor
        // activate.
        if (DateAt(index) is not { } day || !CanSelect(day))
        {
            return;
        }

        SelectedDate = day;

        // On a double click the first click has already selected the day, so the second one only
        // raises DateActivated.
        if (context.Input.ClickCount >= 2)
        {
            DateActivated?.Invoke(day);
        }
    }

    /// <inheritdoc />
    public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
    {
        if (!IsHovered)
        {
            return false;
        }

        // A positive delta (wheel up) pages back one month, anything else forward. The event is
        // only taken while the pointer is over the calendar.
        DisplayMonth = _displayMonth.AddMonths(delta > 0f ? -1 : 1);
        return true;
    }

    /// <inheritdoc />
    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        // With no selection, navigation starts from today, so the first arrow press selects a day
        // next to today.
        DateOnly cursor = _selected ?? DateOnly.FromDateTime(DateTime.Now);

        // Board navigation: ←/→ walk days, ↓/↑ jump a week,
        // PageUp/PageDown walk months, Home/End the month's bounds.
        DateOnly target = key.Key switch
        {
            ShadowKey.Left => cursor.AddDays(-1),
            ShadowKey.Right => cursor.AddDays(1),
            ShadowKey.Up => cursor.AddDays(-7),
            ShadowKey.Down => cursor.AddDays(7),
            ShadowKey.PageUp => cursor.AddMonths(-1),
            ShadowKey.PageDown => cursor.AddMonths(1),
            ShadowKey.Home => new DateOnly(cursor.Year, cursor.Month, 1),
            ShadowKey.End => new DateOnly(cursor.Year, cursor.Month, DateTime.DaysInMonth(cursor.Year, cursor.Month)),
            ShadowKey.Enter => cursor,
            _ => cursor
        };

        // Enter is always consumed, even with nothing selected to activate.
        if (key.Key == ShadowKey.Enter)
        {
            // Commit: activate the current selection.
            if (_selected is { } committed)
            {
                DateActivated?.Invoke(committed);
            }

            context.Input.Consume(key.Key);
            return;
        }

        // Keys that leave the date where it was are not consumed, so other handlers can use them.
        // Home and End still count as handled when already on the bound.
        if (target == cursor
            && key.Key is not (ShadowKey.Home or ShadowKey.End))
        {
            return;
        }

        context.Input.Consume(key.Key);
        // A move onto an unselectable date is consumed but the selection stays put; navigation
        // does not skip past blocked days.
        if (CanSelect(target))
        {
            SelectedDate = target;
        }
    }

    private int IndexAt(Vector2 point)
    {
        RectF grid = GridBounds();
        if (!grid.Contains(point))
        {
            return -1;
        }

        // GridBounds.Contains has already limited the point, but a point on the right or bottom
        // edge can divide to 7 or 6, and the range check rejects it.
        int column = (int)((point.X - grid.Left) / CellSize);
        int row = (int)((point.Y - grid.Top) / CellSize);
        if (column is < 0 or > 6 || row is < 0 or > 5)
        {
            return -1;
        }

        int index = (row * 7) + column;
        // Blank cells report -1, so hover and clicks never hit an index without a date.
        return DateAt(index).HasValue ? index : -1;
    }
}

/// <summary>
/// The calendar dropdown's entry: it holds the selected date (the placeholder otherwise);
/// opening it presents a popup framing a <see cref="Calendar"/>, anchored directly below the
/// entry, that writes its date into <see cref="SelectedDate"/> and closes. Enter/Space/↓ open it,
/// Delete/Backspace clear the selection when <see cref="AllowClear"/> is set; the popup closes on
/// click-outside.
/// </summary>
public sealed class DatePicker : Widget
{
    private DateOnly? _date;

    /// <summary>
    /// The live popup, or null when closed; the overlay's Closed handler resets it, so the picker
    /// knows whether a click should open or close it.
    /// </summary>
    private CalendarOverlay? _open;

    /// <inheritdoc />
    protected override AccessibleRole DefaultRole => AccessibleRole.ComboBox;

    /// <inheritdoc />
    protected override string? DefaultAccessibleValue => SelectedDate?.ToString("yyyy-MM-dd");

    /// <summary>Whether the chosen date can be cleared (clear button, Delete/Backspace). Defaults to <c>true</c>.</summary>
    public bool AllowClear { get; set; } = true;

    /// <summary>Creates a calendar dropdown entry with an optional initial date.</summary>
    public DatePicker(DateOnly? initial = null)
    {
        _date = initial;
        Cursor = CursorKind.Hand;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    /// <summary>The chosen date, or <c>null</c> when cleared. Changing it raises <see cref="SelectionChanged"/>.</summary>
    public DateOnly? SelectedDate {
        get => _date;
        set
        {
            if (_date == value)
            {
                return;
            }

            _date = value;
            InvalidateVisual();
            SelectionChanged?.Invoke(value);
        }
    }

    /// <summary>Raised when the chosen date changes (to <c>null</c> when cleared).</summary>
    public event Action<DateOnly?>? SelectionChanged;

    /// <summary>Shown when nothing is chosen; the <c>shadow.control.datePlaceholder</c> string when <c>null</c>.</summary>
    public string? Placeholder { get; set; }

    /// <summary>Display format for a chosen date; the <c>shadow.control.dateFormat</c> string when <c>null</c>.</summary>
    public string? Format { get; set; }

    private string PlaceholderText => Placeholder ?? Strings["shadow.control.datePlaceholder"];

    private string FormatText => Format ?? Strings["shadow.control.dateFormat"];

    /// <summary>Earliest selectable day (forwarded to the popup <see cref="Calendar"/>), or <c>null</c>.</summary>
    public DateOnly? MinimumDate { get; set; }

    /// <summary>Latest selectable day (forwarded to the popup <see cref="Calendar"/>), or <c>null</c>.</summary>
    public DateOnly? MaximumDate { get; set; }

    /// <summary>Optional per-day predicate (forwarded to the popup <see cref="Calendar"/>).</summary>
    public Func<DateOnly, bool>? IsDateSelectable { get; set; }

    /// <inheritdoc />
    public override bool IsInteractive => true;

    /// <inheritdoc />
    public override bool IsFocusable => true;

    /// <inheritdoc />
    public override float VisualOverflow => this.Metrics.FocusWidth + 4f;

    /// <inheritdoc />
    protected override SizeF MeasureCore(SizeF available)
    {
        Font font = Fonts.Get(TextScale.Body);
        float textWidth = MathF.Max(
            Fonts.MeasureWidth(PlaceholderText, font),
            Fonts.MeasureWidth(DateTime.Now.ToString(FormatText, Strings.Culture), font));
        return new SizeF(MathF.Ceiling(textWidth) + (this.Metrics.PaddingX * 2f) + 44f, this.Metrics.ControlHeight);
    }

    private RectF ClearRect()
    {
        // A 14pt clear box, centred vertically and 10pt from the right edge.
        return RectF.FromXYWH(Bounds.Right - 24f, Bounds.MidY - 7f, 14f, 14f);
    }

    /// <inheritdoc />
    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }

        // The clear box only takes clicks while a date is set and clearing is allowed; otherwise a
        // click there opens or closes the popup.
        if (AllowClear && _date is not null && ClearRect().Inflate(4f).Contains(point))
        {
            SelectedDate = null;
            return;
        }

        if (_open != null)
        {
            _open.Close();
        }
        else
        {
            Open(context);
        }
    }

    /// <inheritdoc />
    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        switch (key.Key)
        {
            case ShadowKey.Enter:
            case ShadowKey.Down:
            case ShadowKey.Space:
                Open(context);
                break;

            case ShadowKey.Delete:
            case ShadowKey.Backspace:
                if (!AllowClear)
                {
                    return;
                }

                SelectedDate = null;
                break;

            default:
                return;
        }

        context.Input.Consume(key.Key);
    }

    /// <summary>Opens the picker's <see cref="Calendar"/> in an overlay anchored below the entry.</summary>
    public void Open(ShadowContext context)
    {
        // Opening twice is refused, so only one overlay exists at a time; disabled pickers never
        // open.
        if (_open != null || !IsEffectivelyEnabled)
        {
            return;
        }

        // Each open builds a new calendar from the current date and limits, so later limit changes
        // apply on the next open.
        var calendar = new Calendar(_date)
        {
            MinimumDate = MinimumDate,
            MaximumDate = MaximumDate,
            IsDateSelectable = IsDateSelectable
        };

        _open = new CalendarOverlay(calendar)
        {
            Anchor = SurfaceBounds,
            Placement = PopupPlacement.Below
        };

        // Any selection change in the popup, including keyboard moves, commits the date and closes
        // the popup at once.
        calendar.SelectionChanged += date =>
        {
            SelectedDate = date;
            _open?.Close();
        };

        // Closed fires however the overlay closes, including a click outside, so _open is cleared
        // in every case and the next Open works.
        _open.Closed += () =>
        {
            _open = null;
            InvalidateVisual();
        };
        context.OpenOverlay(_open);
        InvalidateVisual();
    }

    /// <summary>The live overlay: a <see cref="WidgetOverlay"/> framing the calendar, closed by a click outside it.</summary>
    private sealed class CalendarOverlay : WidgetOverlay
    {
        public CalendarOverlay(Calendar calendar)
        {
            Content = calendar;
            CloseOnClickOutside = true;
        }
    }
}
