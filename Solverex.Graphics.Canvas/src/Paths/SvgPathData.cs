/*
 * Converts between SVG path-data text and VectorPath. Parse walks the text with a forward-only
 * Parser, keeping the current command letter, the pen position, the subpath start and the last
 * cubic and quadratic control points. It issues one VectorPath call per command or implicit
 * repetition. Write enumerates the path's segments and emits one absolute command per segment,
 * approximating conics as cubics. TryParse wraps Parse and turns format errors into a false
 * result.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Paths;

/// <summary>
/// Text serialization for SVG path data.
/// </summary>
/// <remarks>
/// <see cref="VectorPath"/> is the source of truth; this class reads and writes its
/// SVG 1.1 path data form.
/// </remarks>
public static class SvgPathData
{
    /// <summary>
    /// Parses SVG path data (the <c>d</c> attribute) into a path.
    /// </summary>
    /// <remarks>
    /// Accepts whitespace and optional commas as separators. Reflected commands are
    /// resolved against the previous curve's control point.
    /// </remarks>
    public static VectorPath Parse(string data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var path = new VectorPath();

        Parser parser = new(data.AsSpan());
        // Kept across iterations, so a bare number after a command's arguments repeats that
        // command.
        char command = '\0';

        // `cursor` is the current pen position; `subpathStart` is where `z` returns to.
        Vector2 cursor = Vector2.Zero;
        Vector2 subpathStart = Vector2.Zero;

        // Control points are remembered separately from the pen because the reflected
        // commands (S/s, T/t) need the *previous* curve's control point, not any point
        // on the path.
        Vector2 lastCubicControl = Vector2.Zero;
        Vector2 lastQuadControl = Vector2.Zero;
        // Used by the reflected commands to decide whether the previous curve's control point
        // applies.
        char previousCommand = '\0';

        while (parser.SkipSeparators())
        {
            char ch = parser.Peek();
            if (char.IsLetter(ch))
            {
                // The very first command must be a moveto. A leading number is rejected in the
                // other branch.
                if (command == '\0' && ch is not ('M' or 'm'))
                {
                    throw new FormatException("Path data must begin with a moveto, found '" + ch + "'.");
                }

                command = ch;
                parser.Advance();
            }
            else
            {
                if (command == '\0')
                {
                    throw new FormatException("Path data must begin with a moveto, found '" + ch + "'.");
                }

                // Closepath takes no arguments, so a number right after it is an error rather than
                // a repetition.
                if (command is 'Z' or 'z')
                {
                    throw new FormatException("Expected a command after closepath, found '" + ch + "'.");
                }

                // An implicit pair after a moveto is a lineto of the same polarity.
                if (command is 'M' or 'm')
                {
                    // After this change, command stays L or l, so any further bare pairs are also
                    // linetos.
                    command = command == 'M' ? 'L' : 'l';
                }
            }

            bool relative = char.IsLower(command);
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                {
                    // Relative coordinates are resolved against the pen position before this
                    // command.
                    Vector2 point = parser.ReadPoint(relative, cursor);
                    path.MoveTo(point);
                    cursor = point;
                    subpathStart = point;
                    break;
                }

                case 'L':
                {
                    Vector2 point = parser.ReadPoint(relative, cursor);
                    path.LineTo(point);
                    cursor = point;
                    break;
                }

                case 'H':
                {
                    float x = parser.ReadNumber();
                    // Horizontal lineto changes only X and keeps the current Y.
                    cursor = new Vector2(relative ? cursor.X + x : x, cursor.Y);
                    path.LineTo(cursor);
                    break;
                }

                case 'V':
                {
                    float y = parser.ReadNumber();
                    cursor = new Vector2(cursor.X, relative ? cursor.Y + y : y);
                    path.LineTo(cursor);
                    break;
                }

                case 'C':
                {
                    // All three points are relative to the same starting cursor, because cursor is
                    // only updated after the command. From (10,10), "c1 1 2 2 3 3" ends at
                    // (13,13).
                    Vector2 control1 = parser.ReadPoint(relative, cursor);
                    Vector2 control2 = parser.ReadPoint(relative, cursor);
                    Vector2 end = parser.ReadPoint(relative, cursor);
                    path.CubicTo(control1, control2, end);
                    lastCubicControl = control2;
                    cursor = end;
                    break;
                }

                case 'S':
                {
                    // The first control point is the reflection of the previous one,
                    // so a run of `s` commands draws one smooth curve.
                    char prev = char.ToUpperInvariant(previousCommand);
                    // Reflection about the pen: with cursor (10,0) and previous control (8,2),
                    // control1 is (12,-2). After any other command, control1 equals the cursor.
                    Vector2 control1 = prev == 'C' || prev == 'S'
                        ? cursor * 2f - lastCubicControl
                        : cursor;

                    Vector2 control2 = parser.ReadPoint(relative, cursor);
                    Vector2 end = parser.ReadPoint(relative, cursor);
                    path.CubicTo(control1, control2, end);
                    lastCubicControl = control2;
                    cursor = end;
                    break;
                }

                case 'Q':
                {
                    Vector2 control = parser.ReadPoint(relative, cursor);
                    Vector2 end = parser.ReadPoint(relative, cursor);
                    path.QuadTo(control, end);
                    lastQuadControl = control;
                    cursor = end;
                    break;
                }

                case 'T':
                {
                    char prev = char.ToUpperInvariant(previousCommand);
                    // Same reflection rule for quadratics, but only after a previous Q or T.
                    Vector2 control = prev == 'Q' || prev == 'T'
                        ? cursor * 2f - lastQuadControl
                        : cursor;

                    Vector2 end = parser.ReadPoint(relative, cursor);
                    path.QuadTo(control, end);
                    // The reflected control point is stored, so a following T reflects it again
                    // and a run of T commands stays smooth.
                    lastQuadControl = control;
                    cursor = end;
                    break;
                }

                case 'A':
                {
                    float rx = parser.ReadNumber();
                    float ry = parser.ReadNumber();
                    float rotation = parser.ReadNumber();
                    // Each flag is one character, so flags need no separators. After the rotation,
                    // "110 20" reads both flags as true and the end point as 0, 20.
                    bool largeArc = parser.ReadFlag();
                    bool sweep = parser.ReadFlag();
                    Vector2 end = parser.ReadPoint(relative, cursor);

                    // Radii and rotation are passed through exactly as read.
                    path.ArcToSvg(new Vector2(rx, ry), rotation, largeArc, sweep, end);
                    cursor = end;
                    break;
                }

                case 'Z':
                    path.Close();
                    // After closepath the pen returns to the subpath start, so later relative
                    // coordinates are measured from there.
                    cursor = subpathStart;
                    break;

                default:
                    throw new FormatException("Unknown path command '" + command + "'.");
            }

            // This records the command after any implicit moveto-to-lineto change, which is what S
            // and T check next time.
            previousCommand = command;
        }

        return path;
    }

    /// <summary>
    /// Tries to parse SVG path data, returning <see langword="false"/> on malformed input.
    /// </summary>
    public static bool TryParse(string data, out VectorPath path)
    {
        // Only FormatException is caught. A null argument still throws ArgumentNullException from
        // Parse, and on failure the out value is a new empty path.
        try
        {
            path = Parse(data);
            return true;
        }
        catch (FormatException)
        {
            path = new VectorPath();
            return false;
        }
    }

    /// <summary>
    /// Serializes a path to SVG path data.
    /// </summary>
    /// <param name="decimals">Coordinate precision. Three is enough for pixel-grade work.</param>
    /// <remarks>
    /// Standard SVG has no conic, so weighted segments are approximated as cubics.
    /// </remarks>
    public static string Write(VectorPath path, int decimals = 3)
    {
        ArgumentNullException.ThrowIfNull(path);

        var builder = new StringBuilder();
        // decimals = 3 gives "0.###", which writes 2.0 as "2", 1.5 as "1.5" and 0.12345 as
        // "0.123".
        string format = "0." + new string('#', Math.Clamp(decimals, 0, 15));

        foreach (var segment in path)
        {
            // A space separates segments but is left out before Z, giving text such as "M0,0 L10,0
            // L10,10Z".
            if (builder.Length > 0 && segment.Verb != PathVerb.Close)
            {
                builder.Append(' ');
            }

            switch (segment.Verb)
            {
                case PathVerb.Move:
                    builder.Append('M').Append(Format(segment.Points[0], format));
                    break;

                case PathVerb.Line:
                    // Points[0] of a drawing segment is the previous end point, so only the points
                    // from index 1 on are written.
                    builder.Append('L').Append(Format(segment.Points[1], format));
                    break;

                case PathVerb.Quad:
                    builder.Append('Q')
                        .Append(Format(segment.Points[1], format)).Append(' ')
                        .Append(Format(segment.Points[2], format));
                    break;

                case PathVerb.Cubic:
                    builder.Append('C')
                        .Append(Format(segment.Points[1], format)).Append(' ')
                        .Append(Format(segment.Points[2], format)).Append(' ')
                        .Append(Format(segment.Points[3], format));
                    break;

                case PathVerb.Conic:
                {
                    // Cubic control points placed along the conic's control legs by a
                    // weight-dependent fraction; a weight of 1 gives the exact
                    // quadratic-to-cubic elevation.
                    Vector2 start = segment.Points[0];
                    Vector2 control = segment.Points[1];
                    Vector2 end = segment.Points[2];
                    float weight = segment.Weight;
                    // The fraction is 2/3 at weight 1 and about 0.552 at weight 0.7071 (2.828 /
                    // 5.121).
                    float fraction = (4f * weight) / (3f * (1f + weight));

                    Vector2 control1 = start + (control - start) * fraction;
                    Vector2 control2 = end + (control - end) * fraction;

                    builder.Append('C')
                        .Append(Format(control1, format)).Append(' ')
                        .Append(Format(control2, format)).Append(' ')
                        .Append(Format(end, format));
                    break;
                }

                case PathVerb.Close:
                    builder.Append('Z');
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark, so the comma can safely separate x from y.
    /// </summary>
    private static string Format(Vector2 point, string format)
        => point.X.ToString(format, CultureInfo.InvariantCulture) + ","
           + point.Y.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Cursor over the input span. _index only moves forward, and every read starts by skipping
    /// whitespace and commas.
    /// </summary>
    private ref struct Parser
    {
        private readonly ReadOnlySpan<char> _data;
        private int _index;

        internal Parser(ReadOnlySpan<char> data)
        {
            _data = data;
            _index = 0;
        }

        internal bool SkipSeparators()
        {
            while (_index < _data.Length && (char.IsWhiteSpace(_data[_index]) || _data[_index] == ','))
            {
                _index++;
            }

            // Tells the caller whether any input remains, which is what ends the Parse loop.
            return _index < _data.Length;
        }

        /// <summary>
        /// No bounds check here. Parse only calls Peek after SkipSeparators has returned true.
        /// </summary>
        internal char Peek() => _data[_index];

        internal void Advance() => _index++;

        internal float ReadNumber()
        {
            SkipSeparators();

            if (_index >= _data.Length)
            {
                throw new FormatException("Path data ended where a number was expected.");
            }

            int start = _index;
            // A sign is accepted only at the start, so "10-5" reads as two numbers, 10 and -5.
            if (_data[_index] is '+' or '-')
            {
                _index++;
            }

            bool digits = false;
            bool point = false;

            while (_index < _data.Length)
            {
                char ch = _data[_index];
                if (char.IsDigit(ch))
                {
                    digits = true;
                    _index++;
                    continue;
                }

                // A second '.' ends the number, so "0.5.5" reads as 0.5 and then .5.
                if (ch == '.' && !point)
                {
                    point = true;
                    _index++;
                    continue;
                }

                // An exponent marker is consumed together with the next character, and only after
                // at least one digit and when a digit or sign follows. Otherwise the 'e' stays in
                // the input and is later read as a command letter.
                if ((ch == 'e' || ch == 'E') && digits && _index + 1 < _data.Length &&
                    (char.IsDigit(_data[_index + 1]) || _data[_index + 1] is '+' or '-'))
                {
                    _index += 2;
                    continue;
                }

                break;
            }

            // Input such as a lone "-" or "." consumes characters but has no digits, and is
            // rejected here.
            if (!digits)
            {
                throw new FormatException("Expected a number at position " + start + " in path data.");
            }

            return float.Parse(_data.Slice(start, _index - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal bool ReadFlag()
        {
            SkipSeparators();

            if (_index >= _data.Length)
            {
                throw new FormatException("Path data ended where an arc flag was expected.");
            }

            char ch = _data[_index];
            if (ch is not ('0' or '1'))
            {
                throw new FormatException("Arc flags must be 0 or 1, found '" + ch + "'.");
            }

            _index++;
            return ch == '1';
        }

        internal Vector2 ReadPoint(bool relative, Vector2 current)
        {
            float x = ReadNumber();
            float y = ReadNumber();

            // Relative points are offsets from the pen position passed in.
            return relative
                ? new Vector2(current.X + x, current.Y + y)
                : new Vector2(x, y);
        }
    }
}
