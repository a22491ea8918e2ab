using System.Globalization;

namespace Solverex.Base.Types;

/// <summary>
/// Provides routine operations for date and time types including <see cref="DateTime"/>, <see cref="DateOnly"/>, <see cref="TimeOnly"/>, and <see cref="TimeSpan"/>.
/// </summary>
public static class DateTimeRoutines
{
    /// <summary>
    /// Gets the minimum value of <see cref="DateTime"/>.
    /// </summary>
    public static DateTime MinValue => DateTime.MinValue;

    /// <summary>
    /// Gets the maximum value of <see cref="DateTime"/>.
    /// </summary>
    public static DateTime MaxValue => DateTime.MaxValue;

    /// <summary>
    /// Gets the Unix epoch (January 1, 1970 UTC).
    /// </summary>
    public static DateTime UnixEpoch => DateTime.UnixEpoch;

    /// <summary>
    /// Gets the current local date and time.
    /// </summary>
    public static DateTime Now => DateTime.Now;

    /// <summary>
    /// Gets the current UTC date and time.
    /// </summary>
    public static DateTime UtcNow => DateTime.UtcNow;

    /// <summary>
    /// Gets today's date at midnight.
    /// </summary>
    public static DateTime Today => DateTime.Today;

    /// <summary>
    /// Gets the minimum value of <see cref="DateOnly"/>.
    /// </summary>
    public static DateOnly DateOnlyMinValue => DateOnly.MinValue;

    /// <summary>
    /// Gets the maximum value of <see cref="DateOnly"/>.
    /// </summary>
    public static DateOnly DateOnlyMaxValue => DateOnly.MaxValue;

    /// <summary>
    /// Gets the minimum value of <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly TimeOnlyMinValue => TimeOnly.MinValue;

    /// <summary>
    /// Gets the maximum value of <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly TimeOnlyMaxValue => TimeOnly.MaxValue;

    /// <summary>
    /// Gets the minimum value of <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan TimeSpanMinValue => TimeSpan.MinValue;

    /// <summary>
    /// Gets the maximum value of <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan TimeSpanMaxValue => TimeSpan.MaxValue;

    /// <summary>
    /// Gets the zero value of <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan TimeSpanZero => TimeSpan.Zero;

    /// <summary>
    /// Gets the number of ticks per day.
    /// </summary>
    public static long TicksPerDay => TimeSpan.TicksPerDay;

    /// <summary>
    /// Gets the number of ticks per hour.
    /// </summary>
    public static long TicksPerHour => TimeSpan.TicksPerHour;

    /// <summary>
    /// Gets the number of ticks per minute.
    /// </summary>
    public static long TicksPerMinute => TimeSpan.TicksPerMinute;

    /// <summary>
    /// Gets the number of ticks per second.
    /// </summary>
    public static long TicksPerSecond => TimeSpan.TicksPerSecond;

    /// <summary>
    /// Gets the number of ticks per millisecond.
    /// </summary>
    public static long TicksPerMillisecond => TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Gets the number of ticks per microsecond.
    /// </summary>
    public static long TicksPerMicrosecond => TimeSpan.TicksPerMicrosecond;

    /// <summary>
    /// Gets the number of nanoseconds per tick.
    /// </summary>
    public static long NanosecondsPerTick => 100;

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified ticks.
    /// </summary>
    public static DateTime Create(long ticks) => new DateTime(ticks);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified ticks and kind.
    /// </summary>
    public static DateTime Create(long ticks, DateTimeKind kind) => new DateTime(ticks, kind);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified year, month, and day.
    /// </summary>
    public static DateTime Create(int year, int month, int day) => new DateTime(year, month, day);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified year, month, day, hour, minute, and second.
    /// </summary>
    public static DateTime Create(int year, int month, int day, int hour, int minute, int second) => new DateTime(year, month, day, hour, minute, second);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified components with a kind.
    /// </summary>
    public static DateTime Create(int year, int month, int day, int hour, int minute, int second, DateTimeKind kind) => new DateTime(year, month, day, hour, minute, second, kind);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified components with milliseconds.
    /// </summary>
    public static DateTime Create(int year, int month, int day, int hour, int minute, int second, int millisecond) => new DateTime(year, month, day, hour, minute, second, millisecond);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified components with milliseconds and kind.
    /// </summary>
    public static DateTime Create(int year, int month, int day, int hour, int minute, int second, int millisecond, DateTimeKind kind) => new DateTime(year, month, day, hour, minute, second, millisecond, kind);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from the specified components including microseconds.
    /// </summary>
    public static DateTime Create(int year, int month, int day, int hour, int minute, int second, int millisecond, int microsecond, DateTimeKind kind = DateTimeKind.Unspecified) => new DateTime(year, month, day, hour, minute, second, millisecond, microsecond, kind);

    /// <summary>
    /// Creates a <see cref="DateOnly"/> from the specified year, month, and day.
    /// </summary>
    public static DateOnly CreateDateOnly(int year, int month, int day) => new DateOnly(year, month, day);

    /// <summary>
    /// Creates a <see cref="DateOnly"/> from the specified year, month, day, and calendar.
    /// </summary>
    public static DateOnly CreateDateOnly(int year, int month, int day, Calendar calendar) => new DateOnly(year, month, day, calendar);

    /// <summary>
    /// Creates a <see cref="DateOnly"/> from the specified day number.
    /// </summary>
    public static DateOnly DateOnlyFromDayNumber(int dayNumber) => DateOnly.FromDayNumber(dayNumber);

    /// <summary>
    /// Creates a <see cref="DateOnly"/> from a <see cref="DateTime"/> value.
    /// </summary>
    public static DateOnly DateOnlyFromDateTime(DateTime value) => DateOnly.FromDateTime(value);

    /// <summary>
    /// Creates a <see cref="TimeOnly"/> from the specified hour and minute.
    /// </summary>
    public static TimeOnly CreateTimeOnly(int hour, int minute) => new TimeOnly(hour, minute);

    /// <summary>
    /// Creates a <see cref="TimeOnly"/> from the specified hour, minute, and second.
    /// </summary>
    public static TimeOnly CreateTimeOnly(int hour, int minute, int second) => new TimeOnly(hour, minute, second);

    /// <summary>
    /// Creates a <see cref="TimeOnly"/> from the specified hour, minute, second, and millisecond.
    /// </summary>
    public static TimeOnly CreateTimeOnly(int hour, int minute, int second, int millisecond) => new TimeOnly(hour, minute, second, millisecond);

    /// <summary>
    /// Creates a <see cref="TimeOnly"/> from the specified hour, minute, second, millisecond, and microsecond.
    /// </summary>
    public static TimeOnly CreateTimeOnly(int hour, int minute, int second, int millisecond, int microsecond) => new TimeOnly(hour, minute, second, millisecond, microsecond);

    /// <summary>
    /// Creates a <see cref="TimeOnly"/> from the specified ticks.
    /// </summary>
    public static TimeOnly TimeOnlyFromTicks(long ticks) => new TimeOnly(ticks);

    /// <summary>
    /// Creates a <see cref="TimeOnly"/> from a <see cref="DateTime"/> value.
    /// </summary>
    public static TimeOnly TimeOnlyFromDateTime(DateTime value) => TimeOnly.FromDateTime(value);

    /// <summary>
    /// Creates a <see cref="TimeOnly"/> from a <see cref="TimeSpan"/> value.
    /// </summary>
    public static TimeOnly TimeOnlyFromTimeSpan(TimeSpan value) => TimeOnly.FromTimeSpan(value);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified ticks.
    /// </summary>
    public static TimeSpan CreateTimeSpan(long ticks) => new TimeSpan(ticks);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from hours, minutes, and seconds.
    /// </summary>
    public static TimeSpan CreateTimeSpan(int hours, int minutes, int seconds) => new TimeSpan(hours, minutes, seconds);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from days, hours, minutes, and seconds.
    /// </summary>
    public static TimeSpan CreateTimeSpan(int days, int hours, int minutes, int seconds) => new TimeSpan(days, hours, minutes, seconds);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from days, hours, minutes, seconds, and milliseconds.
    /// </summary>
    public static TimeSpan CreateTimeSpan(int days, int hours, int minutes, int seconds, int milliseconds) => new TimeSpan(days, hours, minutes, seconds, milliseconds);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from days, hours, minutes, seconds, milliseconds, and microseconds.
    /// </summary>
    public static TimeSpan CreateTimeSpan(int days, int hours, int minutes, int seconds, int milliseconds, int microseconds) => new TimeSpan(days, hours, minutes, seconds, milliseconds, microseconds);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified number of days.
    /// </summary>
    public static TimeSpan TimeSpanFromDays(double days) => TimeSpan.FromDays(days);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified number of hours.
    /// </summary>
    public static TimeSpan TimeSpanFromHours(double hours) => TimeSpan.FromHours(hours);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified number of minutes.
    /// </summary>
    public static TimeSpan TimeSpanFromMinutes(double minutes) => TimeSpan.FromMinutes(minutes);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified number of seconds.
    /// </summary>
    public static TimeSpan TimeSpanFromSeconds(double seconds) => TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified number of milliseconds.
    /// </summary>
    public static TimeSpan TimeSpanFromMilliseconds(double milliseconds) => TimeSpan.FromMilliseconds(milliseconds);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified number of microseconds.
    /// </summary>
    public static TimeSpan TimeSpanFromMicroseconds(double microseconds) => TimeSpan.FromMicroseconds(microseconds);

    /// <summary>
    /// Creates a <see cref="TimeSpan"/> from the specified ticks.
    /// </summary>
    public static TimeSpan TimeSpanFromTicks(long ticks) => TimeSpan.FromTicks(ticks);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from a <see cref="DateOnly"/> and <see cref="TimeOnly"/>.
    /// </summary>
    public static DateTime FromDateOnlyTimeOnly(DateOnly date, TimeOnly time) => date.ToDateTime(time);

    /// <summary>
    /// Creates a <see cref="DateTime"/> from a <see cref="DateOnly"/>, <see cref="TimeOnly"/>, and kind.
    /// </summary>
    public static DateTime FromDateOnlyTimeOnly(DateOnly date, TimeOnly time, DateTimeKind kind) => date.ToDateTime(time, kind);

    /// <summary>
    /// Converts a <see cref="DateTime"/> to a <see cref="DateOnly"/>.
    /// </summary>
    public static DateOnly ToDateOnly(DateTime value) => DateOnly.FromDateTime(value);

    /// <summary>
    /// Converts a <see cref="DateTime"/> to a <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly ToTimeOnly(DateTime value) => TimeOnly.FromDateTime(value);

    /// <summary>
    /// Converts a <see cref="DateOnly"/> and <see cref="TimeOnly"/> to a <see cref="DateTime"/>.
    /// </summary>
    public static DateTime ToDateTime(DateOnly date, TimeOnly time) => date.ToDateTime(time);

    /// <summary>
    /// Converts a <see cref="DateOnly"/>, <see cref="TimeOnly"/>, and kind to a <see cref="DateTime"/>.
    /// </summary>
    public static DateTime ToDateTime(DateOnly date, TimeOnly time, DateTimeKind kind) => date.ToDateTime(time, kind);

    /// <summary>
    /// Converts a <see cref="TimeOnly"/> to a <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan ToTimeSpan(TimeOnly value) => value.ToTimeSpan();

    /// <summary>
    /// Converts a <see cref="TimeSpan"/> to a <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly TimeSpanToTimeOnly(TimeSpan value) => TimeOnly.FromTimeSpan(value);

    /// <summary>
    /// Gets the Unix timestamp in seconds for a <see cref="DateTime"/>.
    /// </summary>
    public static long ToUnixTimeSeconds(DateTime value) => new DateTimeOffset(value).ToUnixTimeSeconds();

    /// <summary>
    /// Gets the Unix timestamp in milliseconds for a <see cref="DateTime"/>.
    /// </summary>
    public static long ToUnixTimeMilliseconds(DateTime value) => new DateTimeOffset(value).ToUnixTimeMilliseconds();

    /// <summary>
    /// Creates a <see cref="DateTime"/> from Unix timestamp in seconds.
    /// </summary>
    public static DateTime FromUnixTimeSeconds(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;

    /// <summary>
    /// Creates a <see cref="DateTime"/> from Unix timestamp in milliseconds.
    /// </summary>
    public static DateTime FromUnixTimeMilliseconds(long milliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;

    /// <summary>
    /// Adds the specified value to the date.
    /// </summary>
    public static DateTime Add(DateTime value, TimeSpan delta) => value.Add(delta);

    /// <summary>
    /// Adds the specified number of days to the date.
    /// </summary>
    public static DateTime AddDays(DateTime value, double days) => value.AddDays(days);

    /// <summary>
    /// Adds the specified number of hours to the date.
    /// </summary>
    public static DateTime AddHours(DateTime value, double hours) => value.AddHours(hours);

    /// <summary>
    /// Adds the specified number of minutes to the date.
    /// </summary>
    public static DateTime AddMinutes(DateTime value, double minutes) => value.AddMinutes(minutes);

    /// <summary>
    /// Adds the specified number of seconds to the date.
    /// </summary>
    public static DateTime AddSeconds(DateTime value, double seconds) => value.AddSeconds(seconds);

    /// <summary>
    /// Adds the specified number of milliseconds to the date.
    /// </summary>
    public static DateTime AddMilliseconds(DateTime value, double milliseconds) => value.AddMilliseconds(milliseconds);

    /// <summary>
    /// Adds the specified number of microseconds to the date.
    /// </summary>
    public static DateTime AddMicroseconds(DateTime value, double microseconds) => value.AddMicroseconds(microseconds);

    /// <summary>
    /// Adds the specified number of ticks to the date.
    /// </summary>
    public static DateTime AddTicks(DateTime value, long ticks) => value.AddTicks(ticks);

    /// <summary>
    /// Adds the specified number of months to the date.
    /// </summary>
    public static DateTime AddMonths(DateTime value, int months) => value.AddMonths(months);

    /// <summary>
    /// Adds the specified number of years to the date.
    /// </summary>
    public static DateTime AddYears(DateTime value, int years) => value.AddYears(years);

    /// <summary>
    /// Subtracts a <see cref="TimeSpan"/> from a <see cref="DateTime"/> and returns the difference.
    /// </summary>
    public static TimeSpan Subtract(DateTime left, DateTime right) => left.Subtract(right);

    /// <summary>
    /// Subtracts a <see cref="TimeSpan"/> from a <see cref="DateTime"/>.
    /// </summary>
    public static DateTime Subtract(DateTime value, TimeSpan delta) => value.Subtract(delta);

    /// <summary>
    /// Adds the specified number of days to the <see cref="DateOnly"/>.
    /// </summary>
    public static DateOnly AddDays(DateOnly value, int days) => value.AddDays(days);

    /// <summary>
    /// Adds the specified number of months to the <see cref="DateOnly"/>.
    /// </summary>
    public static DateOnly AddMonths(DateOnly value, int months) => value.AddMonths(months);

    /// <summary>
    /// Adds the specified number of years to the <see cref="DateOnly"/>.
    /// </summary>
    public static DateOnly AddYears(DateOnly value, int years) => value.AddYears(years);

    /// <summary>
    /// Gets the difference in days between two <see cref="DateOnly"/> values.
    /// </summary>
    public static int DaysBetween(DateOnly left, DateOnly right) => left.DayNumber - right.DayNumber;

    /// <summary>
    /// Gets the time span between two <see cref="DateOnly"/> values.
    /// </summary>
    public static TimeSpan TimeBetween(DateOnly left, DateOnly right) => TimeSpan.FromDays(left.DayNumber - right.DayNumber);

    /// <summary>
    /// Adds the specified <see cref="TimeSpan"/> to the <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly Add(TimeOnly value, TimeSpan delta) => value.Add(delta);

    /// <summary>
    /// Adds the specified <see cref="TimeSpan"/> to the <see cref="TimeOnly"/> and returns the wrapped days.
    /// </summary>
    public static TimeOnly Add(TimeOnly value, TimeSpan delta, out int wrappedDays) => value.Add(delta, out wrappedDays);

    /// <summary>
    /// Adds the specified number of hours to the <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly AddHours(TimeOnly value, double hours) => value.AddHours(hours);

    /// <summary>
    /// Adds the specified number of hours to the <see cref="TimeOnly"/> and returns the wrapped days.
    /// </summary>
    public static TimeOnly AddHours(TimeOnly value, double hours, out int wrappedDays) => value.AddHours(hours, out wrappedDays);

    /// <summary>
    /// Adds the specified number of minutes to the <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly AddMinutes(TimeOnly value, double minutes) => value.AddMinutes(minutes);

    /// <summary>
    /// Adds the specified number of minutes to the <see cref="TimeOnly"/> and returns the wrapped days.
    /// </summary>
    public static TimeOnly AddMinutes(TimeOnly value, double minutes, out int wrappedDays) => value.AddMinutes(minutes, out wrappedDays);

    /// <summary>
    /// Gets the time span between two <see cref="TimeOnly"/> values.
    /// </summary>
    public static TimeSpan Subtract(TimeOnly left, TimeOnly right) => left - right;

    /// <summary>
    /// Determines whether a <see cref="TimeOnly"/> is between two other <see cref="TimeOnly"/> values.
    /// </summary>
    public static bool IsBetween(TimeOnly value, TimeOnly start, TimeOnly end) => value.IsBetween(start, end);

    /// <summary>
    /// Adds the specified <see cref="TimeSpan"/> to another <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan Add(TimeSpan left, TimeSpan right) => left.Add(right);

    /// <summary>
    /// Subtracts the specified <see cref="TimeSpan"/> from another <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan Subtract(TimeSpan left, TimeSpan right) => left.Subtract(right);

    /// <summary>
    /// Negates the specified <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan Negate(TimeSpan value) => value.Negate();

    /// <summary>
    /// Returns the duration of the specified <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan Duration(TimeSpan value) => value.Duration();

    /// <summary>
    /// Multiplies the specified <see cref="TimeSpan"/> by a factor.
    /// </summary>
    public static TimeSpan Multiply(TimeSpan value, double factor) => value.Multiply(factor);

    /// <summary>
    /// Divides the specified <see cref="TimeSpan"/> by a divisor.
    /// </summary>
    public static TimeSpan Divide(TimeSpan value, double divisor) => value.Divide(divisor);

    /// <summary>
    /// Divides one <see cref="TimeSpan"/> by another and returns the quotient.
    /// </summary>
    public static double Divide(TimeSpan left, TimeSpan right) => left.Divide(right);

    /// <summary>
    /// Compares two <see cref="DateTime"/> values.
    /// </summary>
    public static int Compare(DateTime left, DateTime right) => DateTime.Compare(left, right);

    /// <summary>
    /// Indicates whether two <see cref="DateTime"/> values are equal.
    /// </summary>
    public static bool Equals(DateTime left, DateTime right) => DateTime.Equals(left, right);

    /// <summary>
    /// Indicates whether two <see cref="DateTime"/> values are not equal.
    /// </summary>
    public static bool NotEquals(DateTime left, DateTime right) => left != right;

    /// <summary>
    /// Indicates whether the left <see cref="DateTime"/> is less than the right.
    /// </summary>
    public static bool LessThan(DateTime left, DateTime right) => left < right;

    /// <summary>
    /// Indicates whether the left <see cref="DateTime"/> is less than or equal to the right.
    /// </summary>
    public static bool LessThanOrEqual(DateTime left, DateTime right) => left <= right;

    /// <summary>
    /// Indicates whether the left <see cref="DateTime"/> is greater than the right.
    /// </summary>
    public static bool GreaterThan(DateTime left, DateTime right) => left > right;

    /// <summary>
    /// Indicates whether the left <see cref="DateTime"/> is greater than or equal to the right.
    /// </summary>
    public static bool GreaterThanOrEqual(DateTime left, DateTime right) => left >= right;

    /// <summary>
    /// Compares two <see cref="DateOnly"/> values.
    /// </summary>
    public static int Compare(DateOnly left, DateOnly right) => left.CompareTo(right);

    /// <summary>
    /// Indicates whether two <see cref="DateOnly"/> values are equal.
    /// </summary>
    public static bool Equals(DateOnly left, DateOnly right) => left.Equals(right);

    /// <summary>
    /// Indicates whether two <see cref="DateOnly"/> values are not equal.
    /// </summary>
    public static bool NotEquals(DateOnly left, DateOnly right) => left != right;

    /// <summary>
    /// Indicates whether the left <see cref="DateOnly"/> is less than the right.
    /// </summary>
    public static bool LessThan(DateOnly left, DateOnly right) => left < right;

    /// <summary>
    /// Indicates whether the left <see cref="DateOnly"/> is less than or equal to the right.
    /// </summary>
    public static bool LessThanOrEqual(DateOnly left, DateOnly right) => left <= right;

    /// <summary>
    /// Indicates whether the left <see cref="DateOnly"/> is greater than the right.
    /// </summary>
    public static bool GreaterThan(DateOnly left, DateOnly right) => left > right;

    /// <summary>
    /// Indicates whether the left <see cref="DateOnly"/> is greater than or equal to the right.
    /// </summary>
    public static bool GreaterThanOrEqual(DateOnly left, DateOnly right) => left >= right;

    /// <summary>
    /// Compares two <see cref="TimeOnly"/> values.
    /// </summary>
    public static int Compare(TimeOnly left, TimeOnly right) => left.CompareTo(right);

    /// <summary>
    /// Indicates whether two <see cref="TimeOnly"/> values are equal.
    /// </summary>
    public static bool Equals(TimeOnly left, TimeOnly right) => left.Equals(right);

    /// <summary>
    /// Indicates whether two <see cref="TimeOnly"/> values are not equal.
    /// </summary>
    public static bool NotEquals(TimeOnly left, TimeOnly right) => left != right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeOnly"/> is less than the right.
    /// </summary>
    public static bool LessThan(TimeOnly left, TimeOnly right) => left < right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeOnly"/> is less than or equal to the right.
    /// </summary>
    public static bool LessThanOrEqual(TimeOnly left, TimeOnly right) => left <= right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeOnly"/> is greater than the right.
    /// </summary>
    public static bool GreaterThan(TimeOnly left, TimeOnly right) => left > right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeOnly"/> is greater than or equal to the right.
    /// </summary>
    public static bool GreaterThanOrEqual(TimeOnly left, TimeOnly right) => left >= right;

    /// <summary>
    /// Compares two <see cref="TimeSpan"/> values.
    /// </summary>
    public static int Compare(TimeSpan left, TimeSpan right) => TimeSpan.Compare(left, right);

    /// <summary>
    /// Indicates whether two <see cref="TimeSpan"/> values are equal.
    /// </summary>
    public static bool Equals(TimeSpan left, TimeSpan right) => TimeSpan.Equals(left, right);

    /// <summary>
    /// Indicates whether two <see cref="TimeSpan"/> values are not equal.
    /// </summary>
    public static bool NotEquals(TimeSpan left, TimeSpan right) => left != right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeSpan"/> is less than the right.
    /// </summary>
    public static bool LessThan(TimeSpan left, TimeSpan right) => left < right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeSpan"/> is less than or equal to the right.
    /// </summary>
    public static bool LessThanOrEqual(TimeSpan left, TimeSpan right) => left <= right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeSpan"/> is greater than the right.
    /// </summary>
    public static bool GreaterThan(TimeSpan left, TimeSpan right) => left > right;

    /// <summary>
    /// Indicates whether the left <see cref="TimeSpan"/> is greater than or equal to the right.
    /// </summary>
    public static bool GreaterThanOrEqual(TimeSpan left, TimeSpan right) => left >= right;

    /// <summary>
    /// Gets the date without the time component.
    /// </summary>
    public static DateTime Date(DateTime value) => value.Date;

    /// <summary>
    /// Gets the date and time kind.
    /// </summary>
    public static DateTimeKind Kind(DateTime value) => value.Kind;

    /// <summary>
    /// Gets the number of ticks that represent the date and time.
    /// </summary>
    public static long Ticks(DateTime value) => value.Ticks;

    /// <summary>
    /// Gets the time of day as a <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan TimeOfDay(DateTime value) => value.TimeOfDay;

    /// <summary>
    /// Gets the year component of the date.
    /// </summary>
    public static int Year(DateTime value) => value.Year;

    /// <summary>
    /// Gets the month component of the date.
    /// </summary>
    public static int Month(DateTime value) => value.Month;

    /// <summary>
    /// Gets the day of the month component of the date.
    /// </summary>
    public static int Day(DateTime value) => value.Day;

    /// <summary>
    /// Gets the day of the year.
    /// </summary>
    public static int DayOfYear(DateTime value) => value.DayOfYear;

    /// <summary>
    /// Gets the day of the week.
    /// </summary>
    public static DayOfWeek DayOfWeek(DateTime value) => value.DayOfWeek;

    /// <summary>
    /// Gets the hour component of the time.
    /// </summary>
    public static int Hour(DateTime value) => value.Hour;

    /// <summary>
    /// Gets the minute component of the time.
    /// </summary>
    public static int Minute(DateTime value) => value.Minute;

    /// <summary>
    /// Gets the second component of the time.
    /// </summary>
    public static int Second(DateTime value) => value.Second;

    /// <summary>
    /// Gets the millisecond component of the time.
    /// </summary>
    public static int Millisecond(DateTime value) => value.Millisecond;

    /// <summary>
    /// Gets the microsecond component of the time.
    /// </summary>
    public static int Microsecond(DateTime value) => value.Microsecond;

    /// <summary>
    /// Gets the nanosecond component of the time.
    /// </summary>
    public static int Nanosecond(DateTime value) => value.Nanosecond;

    /// <summary>
    /// Gets the year component of the <see cref="DateOnly"/>.
    /// </summary>
    public static int Year(DateOnly value) => value.Year;

    /// <summary>
    /// Gets the month component of the <see cref="DateOnly"/>.
    /// </summary>
    public static int Month(DateOnly value) => value.Month;

    /// <summary>
    /// Gets the day component of the <see cref="DateOnly"/>.
    /// </summary>
    public static int Day(DateOnly value) => value.Day;

    /// <summary>
    /// Gets the day of the year of the <see cref="DateOnly"/>.
    /// </summary>
    public static int DayOfYear(DateOnly value) => value.DayOfYear;

    /// <summary>
    /// Gets the day of the week of the <see cref="DateOnly"/>.
    /// </summary>
    public static DayOfWeek DayOfWeek(DateOnly value) => value.DayOfWeek;

    /// <summary>
    /// Gets the day number of the <see cref="DateOnly"/>.
    /// </summary>
    public static int DayNumber(DateOnly value) => value.DayNumber;

    /// <summary>
    /// Gets the hour component of the <see cref="TimeOnly"/>.
    /// </summary>
    public static int Hour(TimeOnly value) => value.Hour;

    /// <summary>
    /// Gets the minute component of the <see cref="TimeOnly"/>.
    /// </summary>
    public static int Minute(TimeOnly value) => value.Minute;

    /// <summary>
    /// Gets the second component of the <see cref="TimeOnly"/>.
    /// </summary>
    public static int Second(TimeOnly value) => value.Second;

    /// <summary>
    /// Gets the millisecond component of the <see cref="TimeOnly"/>.
    /// </summary>
    public static int Millisecond(TimeOnly value) => value.Millisecond;

    /// <summary>
    /// Gets the microsecond component of the <see cref="TimeOnly"/>.
    /// </summary>
    public static int Microsecond(TimeOnly value) => value.Microsecond;

    /// <summary>
    /// Gets the nanosecond component of the <see cref="TimeOnly"/>.
    /// </summary>
    public static int Nanosecond(TimeOnly value) => value.Nanosecond;

    /// <summary>
    /// Gets the number of ticks of the <see cref="TimeOnly"/>.
    /// </summary>
    public static long Ticks(TimeOnly value) => value.Ticks;

    /// <summary>
    /// Gets the days component of the <see cref="TimeSpan"/>.
    /// </summary>
    public static int Days(TimeSpan value) => value.Days;

    /// <summary>
    /// Gets the hours component of the <see cref="TimeSpan"/>.
    /// </summary>
    public static int Hours(TimeSpan value) => value.Hours;

    /// <summary>
    /// Gets the minutes component of the <see cref="TimeSpan"/>.
    /// </summary>
    public static int Minutes(TimeSpan value) => value.Minutes;

    /// <summary>
    /// Gets the seconds component of the <see cref="TimeSpan"/>.
    /// </summary>
    public static int Seconds(TimeSpan value) => value.Seconds;

    /// <summary>
    /// Gets the milliseconds component of the <see cref="TimeSpan"/>.
    /// </summary>
    public static int Milliseconds(TimeSpan value) => value.Milliseconds;

    /// <summary>
    /// Gets the microseconds component of the <see cref="TimeSpan"/>.
    /// </summary>
    public static int Microseconds(TimeSpan value) => value.Microseconds;

    /// <summary>
    /// Gets the nanoseconds component of the <see cref="TimeSpan"/>.
    /// </summary>
    public static int Nanoseconds(TimeSpan value) => value.Nanoseconds;

    /// <summary>
    /// Gets the total number of ticks in the <see cref="TimeSpan"/>.
    /// </summary>
    public static long Ticks(TimeSpan value) => value.Ticks;

    /// <summary>
    /// Gets the total number of days represented by the <see cref="TimeSpan"/>.
    /// </summary>
    public static double TotalDays(TimeSpan value) => value.TotalDays;

    /// <summary>
    /// Gets the total number of hours represented by the <see cref="TimeSpan"/>.
    /// </summary>
    public static double TotalHours(TimeSpan value) => value.TotalHours;

    /// <summary>
    /// Gets the total number of minutes represented by the <see cref="TimeSpan"/>.
    /// </summary>
    public static double TotalMinutes(TimeSpan value) => value.TotalMinutes;

    /// <summary>
    /// Gets the total number of seconds represented by the <see cref="TimeSpan"/>.
    /// </summary>
    public static double TotalSeconds(TimeSpan value) => value.TotalSeconds;

    /// <summary>
    /// Gets the total number of milliseconds represented by the <see cref="TimeSpan"/>.
    /// </summary>
    public static double TotalMilliseconds(TimeSpan value) => value.TotalMilliseconds;

    /// <summary>
    /// Gets the total number of microseconds represented by the <see cref="TimeSpan"/>.
    /// </summary>
    public static double TotalMicroseconds(TimeSpan value) => value.TotalMicroseconds;

    /// <summary>
    /// Gets the total number of nanoseconds represented by the <see cref="TimeSpan"/>.
    /// </summary>
    public static double TotalNanoseconds(TimeSpan value) => value.TotalNanoseconds;

    /// <summary>
    /// Returns true if the specified year is a leap year.
    /// </summary>
    public static bool IsLeapYear(int year) => DateTime.IsLeapYear(year);

    /// <summary>
    /// Returns the number of days in the specified month of the specified year.
    /// </summary>
    public static int DaysInMonth(int year, int month) => DateTime.DaysInMonth(year, month);

    /// <summary>
    /// Determines whether the specified date is daylight saving time.
    /// </summary>
    public static bool IsDaylightSavingTime(DateTime value) => value.IsDaylightSavingTime();

    /// <summary>
    /// Specifies whether the time value represented in a date and time is the local time, the Coordinated Universal Time (UTC) time, or neither.
    /// </summary>
    public static DateTime SpecifyKind(DateTime value, DateTimeKind kind) => DateTime.SpecifyKind(value, kind);

    /// <summary>
    /// Converts the local time to the equivalent universal time.
    /// </summary>
    public static DateTime ToUniversalTime(DateTime value) => value.ToUniversalTime();

    /// <summary>
    /// Converts the universal time to the equivalent local time.
    /// </summary>
    public static DateTime ToLocalTime(DateTime value) => value.ToLocalTime();

    /// <summary>
    /// Serializes the current object to a long value.
    /// </summary>
    public static long ToBinary(DateTime value) => value.ToBinary();

    /// <summary>
    /// Deserializes a long value into a <see cref="DateTime"/>.
    /// </summary>
    public static DateTime FromBinary(long value) => DateTime.FromBinary(value);

    /// <summary>
    /// Converts the current instance to a file time.
    /// </summary>
    public static long ToFileTime(DateTime value) => value.ToFileTime();

    /// <summary>
    /// Converts the current instance to a file time in UTC.
    /// </summary>
    public static long ToFileTimeUtc(DateTime value) => value.ToFileTimeUtc();

    /// <summary>
    /// Converts a specified file time to its local equivalent.
    /// </summary>
    public static DateTime FromFileTime(long value) => DateTime.FromFileTime(value);

    /// <summary>
    /// Converts a specified file time to its UTC equivalent.
    /// </summary>
    public static DateTime FromFileTimeUtc(long value) => DateTime.FromFileTimeUtc(value);

    /// <summary>
    /// Returns the OLE Automation date equivalent to the current instance.
    /// </summary>
    public static double ToOADate(DateTime value) => value.ToOADate();

    /// <summary>
    /// Returns a <see cref="DateTime"/> equivalent to the specified OLE Automation Date.
    /// </summary>
    public static DateTime FromOADate(double value) => DateTime.FromOADate(value);

    /// <summary>
    /// Converts the value to its string representation.
    /// </summary>
    public static string ToString(DateTime value) => value.ToString();

    /// <summary>
    /// Converts the value to its string representation according to the specified format.
    /// </summary>
    public static string ToString(DateTime value, string format) => value.ToString(format);

    /// <summary>
    /// Converts the value to its string representation with culture-specific formatting.
    /// </summary>
    public static string ToString(DateTime value, IFormatProvider provider) => value.ToString(provider);

    /// <summary>
    /// Converts the value to its string representation with the specified format and culture.
    /// </summary>
    public static string ToString(DateTime value, string format, IFormatProvider provider) => value.ToString(format, provider);

    /// <summary>
    /// Converts the value to its short date string representation.
    /// </summary>
    public static string ToShortDateString(DateTime value) => value.ToShortDateString();

    /// <summary>
    /// Converts the value to its long date string representation.
    /// </summary>
    public static string ToLongDateString(DateTime value) => value.ToLongDateString();

    /// <summary>
    /// Converts the value to its short time string representation.
    /// </summary>
    public static string ToShortTimeString(DateTime value) => value.ToShortTimeString();

    /// <summary>
    /// Converts the value to its long time string representation.
    /// </summary>
    public static string ToLongTimeString(DateTime value) => value.ToLongTimeString();

    /// <summary>
    /// Gets the string representations of the date and time using current culture and default formats.
    /// </summary>
    public static string[] GetDateTimeFormats(DateTime value) => value.GetDateTimeFormats();

    /// <summary>
    /// Gets the string representations of the date and time using the specified culture.
    /// </summary>
    public static string[] GetDateTimeFormats(DateTime value, IFormatProvider provider) => value.GetDateTimeFormats(provider);

    /// <summary>
    /// Gets the string representations of the date and time using the specified format.
    /// </summary>
    public static string[] GetDateTimeFormats(DateTime value, char format) => value.GetDateTimeFormats(format);

    /// <summary>
    /// Gets the string representations of the date and time using the specified format and culture.
    /// </summary>
    public static string[] GetDateTimeFormats(DateTime value, char format, IFormatProvider provider) => value.GetDateTimeFormats(format, provider);

    /// <summary>
    /// Converts the value to its string representation.
    /// </summary>
    public static string ToString(DateOnly value) => value.ToString();

    /// <summary>
    /// Converts the value to its string representation according to the specified format.
    /// </summary>
    public static string ToString(DateOnly value, string format) => value.ToString(format);

    /// <summary>
    /// Converts the value to its string representation with culture-specific formatting.
    /// </summary>
    public static string ToString(DateOnly value, IFormatProvider provider) => value.ToString(provider);

    /// <summary>
    /// Converts the value to its string representation with the specified format and culture.
    /// </summary>
    public static string ToString(DateOnly value, string format, IFormatProvider provider) => value.ToString(format, provider);

    /// <summary>
    /// Converts the value to its short date string representation.
    /// </summary>
    public static string ToShortDateString(DateOnly value) => value.ToShortDateString();

    /// <summary>
    /// Converts the value to its long date string representation.
    /// </summary>
    public static string ToLongDateString(DateOnly value) => value.ToLongDateString();

    /// <summary>
    /// Converts the value to its string representation.
    /// </summary>
    public static string ToString(TimeOnly value) => value.ToString();

    /// <summary>
    /// Converts the value to its string representation according to the specified format.
    /// </summary>
    public static string ToString(TimeOnly value, string format) => value.ToString(format);

    /// <summary>
    /// Converts the value to its string representation with culture-specific formatting.
    /// </summary>
    public static string ToString(TimeOnly value, IFormatProvider provider) => value.ToString(provider);

    /// <summary>
    /// Converts the value to its string representation with the specified format and culture.
    /// </summary>
    public static string ToString(TimeOnly value, string format, IFormatProvider provider) => value.ToString(format, provider);

    /// <summary>
    /// Converts the value to its short time string representation.
    /// </summary>
    public static string ToShortTimeString(TimeOnly value) => value.ToShortTimeString();

    /// <summary>
    /// Converts the value to its long time string representation.
    /// </summary>
    public static string ToLongTimeString(TimeOnly value) => value.ToLongTimeString();

    /// <summary>
    /// Converts the value to its string representation.
    /// </summary>
    public static string ToString(TimeSpan value) => value.ToString();

    /// <summary>
    /// Converts the value to its string representation according to the specified format.
    /// </summary>
    public static string ToString(TimeSpan value, string format) => value.ToString(format);

    /// <summary>
    /// Converts the value to its string representation with culture-specific formatting.
    /// </summary>
    public static string ToString(TimeSpan value, string format, IFormatProvider provider) => value.ToString(format, provider);

    /// <summary>
    /// Parses a string into a <see cref="DateTime"/>.
    /// </summary>
    public static DateTime Parse(string s) => DateTime.Parse(s);

    /// <summary>
    /// Parses a string into a <see cref="DateTime"/> using culture-specific format information.
    /// </summary>
    public static DateTime Parse(string s, IFormatProvider provider) => DateTime.Parse(s, provider);

    /// <summary>
    /// Parses a string into a <see cref="DateTime"/> using culture-specific format information and a style.
    /// </summary>
    public static DateTime Parse(string s, IFormatProvider provider, DateTimeStyles styles) => DateTime.Parse(s, provider, styles);

    /// <summary>
    /// Parses a string into a <see cref="DateTime"/> using culture-specific format information and an exact format.
    /// </summary>
    public static DateTime ParseExact(string s, string format, IFormatProvider provider) => DateTime.ParseExact(s, format, provider);

    /// <summary>
    /// Parses a string into a <see cref="DateTime"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static DateTime ParseExact(string s, string format, IFormatProvider provider, DateTimeStyles styles) => DateTime.ParseExact(s, format, provider, styles);

    /// <summary>
    /// Parses a string into a <see cref="DateTime"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static DateTime ParseExact(string s, string[] formats, IFormatProvider provider, DateTimeStyles styles) => DateTime.ParseExact(s, formats, provider, styles);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateTime"/>.
    /// </summary>
    public static bool TryParse(string s, out DateTime result) => DateTime.TryParse(s, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateTime"/> using culture-specific format information and a style.
    /// </summary>
    public static bool TryParse(string s, IFormatProvider provider, DateTimeStyles styles, out DateTime result) => DateTime.TryParse(s, provider, styles, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateTime"/> using culture-specific format information and an exact format.
    /// </summary>
    public static bool TryParseExact(string s, string format, IFormatProvider provider, DateTimeStyles styles, out DateTime result) => DateTime.TryParseExact(s, format, provider, styles, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateTime"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static bool TryParseExact(string s, string[] formats, IFormatProvider provider, DateTimeStyles styles, out DateTime result) => DateTime.TryParseExact(s, formats, provider, styles, out result);

    /// <summary>
    /// Parses a string into a <see cref="DateOnly"/>.
    /// </summary>
    public static DateOnly ParseDateOnly(string s) => DateOnly.Parse(s);

    /// <summary>
    /// Parses a string into a <see cref="DateOnly"/> using culture-specific format information.
    /// </summary>
    public static DateOnly ParseDateOnly(string s, IFormatProvider provider) => DateOnly.Parse(s, provider);

    /// <summary>
    /// Parses a string into a <see cref="DateOnly"/> using culture-specific format information and style.
    /// </summary>
    public static DateOnly ParseDateOnly(string s, IFormatProvider provider, DateTimeStyles styles) => DateOnly.Parse(s, provider, styles);

    /// <summary>
    /// Parses a string into a <see cref="DateOnly"/> using culture-specific format information and an exact format.
    /// </summary>
    public static DateOnly ParseExactDateOnly(string s, string format, IFormatProvider provider) => DateOnly.ParseExact(s, format, provider, DateTimeStyles.None);

    /// <summary>
    /// Parses a string into a <see cref="DateOnly"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static DateOnly ParseExactDateOnly(string s, string format, IFormatProvider provider, DateTimeStyles styles) => DateOnly.ParseExact(s, format, provider, styles);

    /// <summary>
    /// Parses a string into a <see cref="DateOnly"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static DateOnly ParseExactDateOnly(string s, string[] formats, IFormatProvider provider, DateTimeStyles styles) => DateOnly.ParseExact(s, formats, provider, styles);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateOnly"/>.
    /// </summary>
    public static bool TryParseDateOnly(string s, out DateOnly result) => DateOnly.TryParse(s, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateOnly"/> using culture-specific format information and style.
    /// </summary>
    public static bool TryParseDateOnly(string s, IFormatProvider provider, DateTimeStyles styles, out DateOnly result) => DateOnly.TryParse(s, provider, styles, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateOnly"/> using culture-specific format information and an exact format.
    /// </summary>
    public static bool TryParseExactDateOnly(string s, string format, IFormatProvider provider, DateTimeStyles styles, out DateOnly result) => DateOnly.TryParseExact(s, format, provider, styles, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="DateOnly"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static bool TryParseExactDateOnly(string s, string[] formats, IFormatProvider provider, DateTimeStyles styles, out DateOnly result) => DateOnly.TryParseExact(s, formats, provider, styles, out result);

    /// <summary>
    /// Parses a string into a <see cref="TimeOnly"/>.
    /// </summary>
    public static TimeOnly ParseTimeOnly(string s) => TimeOnly.Parse(s);

    /// <summary>
    /// Parses a string into a <see cref="TimeOnly"/> using culture-specific format information.
    /// </summary>
    public static TimeOnly ParseTimeOnly(string s, IFormatProvider provider) => TimeOnly.Parse(s, provider);

    /// <summary>
    /// Parses a string into a <see cref="TimeOnly"/> using culture-specific format information and style.
    /// </summary>
    public static TimeOnly ParseTimeOnly(string s, IFormatProvider provider, DateTimeStyles styles) => TimeOnly.Parse(s, provider, styles);

    /// <summary>
    /// Parses a string into a <see cref="TimeOnly"/> using culture-specific format information and an exact format.
    /// </summary>
    public static TimeOnly ParseExactTimeOnly(string s, string format, IFormatProvider provider) => TimeOnly.ParseExact(s, format, provider, DateTimeStyles.None);

    /// <summary>
    /// Parses a string into a <see cref="TimeOnly"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static TimeOnly ParseExactTimeOnly(string s, string format, IFormatProvider provider, DateTimeStyles styles) => TimeOnly.ParseExact(s, format, provider, styles);

    /// <summary>
    /// Parses a string into a <see cref="TimeOnly"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static TimeOnly ParseExactTimeOnly(string s, string[] formats, IFormatProvider provider, DateTimeStyles styles) => TimeOnly.ParseExact(s, formats, provider, styles);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeOnly"/>.
    /// </summary>
    public static bool TryParseTimeOnly(string s, out TimeOnly result) => TimeOnly.TryParse(s, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeOnly"/> using culture-specific format information and style.
    /// </summary>
    public static bool TryParseTimeOnly(string s, IFormatProvider provider, DateTimeStyles styles, out TimeOnly result) => TimeOnly.TryParse(s, provider, styles, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeOnly"/> using culture-specific format information and an exact format.
    /// </summary>
    public static bool TryParseExactTimeOnly(string s, string format, IFormatProvider provider, DateTimeStyles styles, out TimeOnly result) => TimeOnly.TryParseExact(s, format, provider, styles, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeOnly"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static bool TryParseExactTimeOnly(string s, string[] formats, IFormatProvider provider, DateTimeStyles styles, out TimeOnly result) => TimeOnly.TryParseExact(s, formats, provider, styles, out result);

    /// <summary>
    /// Parses a string into a <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan ParseTimeSpan(string s) => TimeSpan.Parse(s);

    /// <summary>
    /// Parses a string into a <see cref="TimeSpan"/> using culture-specific format information.
    /// </summary>
    public static TimeSpan ParseTimeSpan(string s, IFormatProvider provider) => TimeSpan.Parse(s, provider);

    /// <summary>
    /// Parses a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format.
    /// </summary>
    public static TimeSpan ParseExactTimeSpan(string input, string format, IFormatProvider provider) => TimeSpan.ParseExact(input, format, provider);

    /// <summary>
    /// Parses a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static TimeSpan ParseExactTimeSpan(string input, string format, IFormatProvider provider, TimeSpanStyles styles) => TimeSpan.ParseExact(input, format, provider, styles);

    /// <summary>
    /// Parses a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format.
    /// </summary>
    public static TimeSpan ParseExactTimeSpan(string input, string[] formats, IFormatProvider provider) => TimeSpan.ParseExact(input, formats, provider);

    /// <summary>
    /// Parses a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static TimeSpan ParseExactTimeSpan(string input, string[] formats, IFormatProvider provider, TimeSpanStyles styles) => TimeSpan.ParseExact(input, formats, provider, styles);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeSpan"/>.
    /// </summary>
    public static bool TryParseTimeSpan(string s, out TimeSpan result) => TimeSpan.TryParse(s, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeSpan"/> using culture-specific format information.
    /// </summary>
    public static bool TryParseTimeSpan(string s, IFormatProvider provider, out TimeSpan result) => TimeSpan.TryParse(s, provider, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format.
    /// </summary>
    public static bool TryParseExactTimeSpan(string input, string format, IFormatProvider provider, out TimeSpan result) => TimeSpan.TryParseExact(input, format, provider, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static bool TryParseExactTimeSpan(string input, string format, IFormatProvider provider, TimeSpanStyles styles, out TimeSpan result) => TimeSpan.TryParseExact(input, format, provider, styles, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format.
    /// </summary>
    public static bool TryParseExactTimeSpan(string input, string[] formats, IFormatProvider provider, out TimeSpan result) => TimeSpan.TryParseExact(input, formats, provider, out result);

    /// <summary>
    /// Tries to parse a string into a <see cref="TimeSpan"/> using culture-specific format information and an exact format and style.
    /// </summary>
    public static bool TryParseExactTimeSpan(string input, string[] formats, IFormatProvider provider, TimeSpanStyles styles, out TimeSpan result) => TimeSpan.TryParseExact(input, formats, provider, styles, out result);

    /// <summary>
    /// Deconstructs the year, month, and day of a <see cref="DateTime"/>.
    /// </summary>
    public static void Deconstruct(DateTime value, out int year, out int month, out int day)
    {
        // The fields are read as they stand, with no conversion to local time or UTC. A Utc and a
        // Local value with equal ticks give the same year, month and day.
        year = value.Year;
        month = value.Month;
        // The time of day is ignored, so any two values on the same calendar day give equal
        // results.
        day = value.Day;
    }

    /// <summary>
    /// Deconstructs a <see cref="DateTime"/> into its date and time components.
    /// </summary>
    public static void Deconstruct(DateTime value, out DateOnly date, out TimeOnly time)
    {
        // Both parts are read from the same value, so the date and the time always describe one
        // instant. Neither part keeps the DateTimeKind. Joining them again with ToDateTime(date,
        // time) gives an Unspecified value unless a kind is passed.
        date = DateOnly.FromDateTime(value);
        // The time keeps full tick precision, so recombining with the date above returns the
        // original ticks.
        time = TimeOnly.FromDateTime(value);
    }

    /// <summary>
    /// Deconstructs the year, month, and day of a <see cref="DateOnly"/>.
    /// </summary>
    public static void Deconstruct(DateOnly value, out int year, out int month, out int day)
    {
        // DateOnly is limited to years 1 through 9999, so year is always in that range and month
        // and day form a valid Gregorian date.
        year = value.Year;
        month = value.Month;
        day = value.Day;
    }

    /// <summary>
    /// Deconstructs the hour, minute, and second of a <see cref="TimeOnly"/>.
    /// </summary>
    public static void Deconstruct(TimeOnly value, out int hour, out int minute, out int second)
    {
        // Hour is 0..23, because TimeOnly cannot reach or pass midnight.
        hour = value.Hour;
        minute = value.Minute;
        // The fraction of a second is dropped, so 13:45:30.750 gives 13, 45, 30. Rebuilding with
        // CreateTimeOnly(hour, minute, second) loses the 750 ms.
        second = value.Second;
    }

    /// <summary>
    /// Deconstructs the days, hours, minutes, and seconds of a <see cref="TimeSpan"/>.
    /// </summary>
    public static void Deconstruct(TimeSpan value, out int days, out int hours, out int minutes, out int seconds)
    {
        // Each value is a component of the span, not a total. A span of 50 hours gives days 1 and
        // hours 2, not hours 50. For a negative span every component carries the sign: -1.5 hours
        // gives days 0, hours -1, minutes -30, seconds 0.
        days = value.Days;
        // Hours stays within -23..23 because whole days go to days above.
        hours = value.Hours;
        // Minutes stays within -59..59.
        minutes = value.Minutes;
        // Anything below a whole second is dropped, so 00:00:01.999 gives seconds 1. Use Ticks or
        // TotalSeconds when the fraction matters.
        seconds = value.Seconds;
    }
}
