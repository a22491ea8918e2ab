namespace Solverex.Graphics.Canvas.Text.Unicode;

/// <summary>
/// Character properties from the Unicode Character Database, read from the range tables in
/// UnicodeData.Tables.cs (made by tools/gen_unicode_tables.py).
/// </summary>
public static partial class UnicodeData
{
    public static BidiClass GetBidiClass(int codePoint) => (BidiClass)BidiValues[FindRun(BidiStarts, codePoint)];

    public static JoiningType GetJoiningType(int codePoint) => (JoiningType)JoiningValues[FindRun(JoiningStarts, codePoint)];

    public static UnicodeScript GetScript(int codePoint) => (UnicodeScript)ScriptValues[FindRun(ScriptStarts, codePoint)];

    /// <summary>Default_Ignorable_Code_Point: drawn with no glyph and no advance.</summary>
    public static bool IsDefaultIgnorable(int codePoint) => (FindRun(IgnorableStarts, codePoint) & 1) != 0;

    /// <summary>Bidi_Mirrored: the glyph is mirrored at a right-to-left level.</summary>
    public static bool IsMirrored(int codePoint) => (FindRun(MirroredStarts, codePoint) & 1) != 0;

    /// <summary>The Bidi_Mirroring_Glyph of a code point, or the code point itself when it has none.</summary>
    public static int GetMirror(int codePoint)
    {
        int index = Array.BinarySearch(MirrorFrom, codePoint);
        return index >= 0 ? MirrorTo[index] : codePoint;
    }

    /// <summary>
    /// The bracket pair a code point belongs to (BidiBrackets.txt), named by the pair's opening
    /// bracket so both brackets give the same value, and whether it opens; null for other code points.
    /// </summary>
    public static (int pair, bool open)? GetBracketPair(int codePoint)
    {
        int index = Array.BinarySearch(BracketFrom, codePoint);
        return index >= 0 ? (BracketPair[index], BracketOpen[index]) : null;
    }

    public static bool IsIsolateInitiator(BidiClass value) => value is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI;

    /// <summary>The classes rule X9 removes: embeddings, overrides, PDF and BN.</summary>
    public static bool IsRemovedByX9(BidiClass value) =>
        value is BidiClass.LRE or BidiClass.RLE or BidiClass.LRO or BidiClass.RLO or BidiClass.PDF or BidiClass.BN;

    public static bool IsStrong(BidiClass value) => value is BidiClass.L or BidiClass.R or BidiClass.AL;

    /// <summary>Index of the run holding a code point; code points below zero fall in the first run.</summary>
    private static int FindRun(int[] starts, int codePoint)
    {
        int index = Array.BinarySearch(starts, codePoint);
        return index >= 0 ? index : Math.Max(0, ~index - 1);
    }
}
