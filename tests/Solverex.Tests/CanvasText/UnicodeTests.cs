/*
 * Checks the Unicode support layer on data rather than on drawn text. BidiAlgorithm is run over
 * every line of the conformance file and on a mixed sample. UnicodeData lookups are compared with
 * known properties, and LineBreaker and TextCasing are tried on sample strings. One BidiAlgorithm
 * instance is reused for all conformance lines; each pass calls Resolve, then ApplyLineRules,
 * before ResolvedLevels and ParagraphLevel are read.
 */
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Unicode;

namespace Solverex.Tests.CanvasText;

public class UnicodeTests
{
    [Fact]
    public void BidiLevelsMatchTheUnicodeConformanceFile()
    {
        // BidiCharacterTest.txt (Debian's unicode-data): code points; direction; paragraph level;
        // levels, x for characters X9 removes.
        var bidi = new BidiAlgorithm();
        // Mismatches are gathered rather than asserted one at a time, so a failing run lists every
        // failing line.
        var failures = new List<string>();
        foreach (string line in File.ReadLines("/usr/share/unicode/BidiCharacterTest.txt"))
        {
            if (line.Length == 0 || line[0] == '#') continue;
            string[] fields = line.Split(';');
            int[] codePoints = fields[0].Split(' ').Select(c => Convert.ToInt32(c, 16)).ToArray();
            // Direction fields 0 and 1 fix the direction. Any other value maps to Unknown, which
            // leaves the paragraph level to be found from the text.
            bidi.Resolve(codePoints, fields[1] switch { "0" => TextDirection.LeftToRight, "1" => TextDirection.RightToLeft, _ => TextDirection.Unknown });
            // The whole paragraph is treated as one line. The file's levels already include the
            // line rules, such as trailing whitespace returning to the paragraph level.
            bidi.ApplyLineRules(0, codePoints.Length);
            string[] expected = fields[3].Split(' ');
            byte[] levels = bidi.ResolvedLevels.ToArray();
            // Each expected entry is paired with the level at the same index, and entries marked
            // "x" are skipped.
            if (bidi.ParagraphLevel.ToString() != fields[2] || expected.Where((level, i) => level != "x" && level != levels[i].ToString()).Any())
                failures.Add(line);
        }
        Assert.Empty(failures);
    }

    [Fact]
    public void MixedTextResolvesLevelsAndVisualOrder()
    {
        var bidi = new BidiAlgorithm();
        // Indices: c, a, r 0–2, space 3, alef and bet 4–5, space 6, digits 7–8. In the
        // right-to-left paragraph the Latin letters and digits rise to level 2 and the rest stay
        // at 1.
        byte[] levels = bidi.ResolveUtf16("car \u05D0\u05D1 12", TextDirection.RightToLeft);
        var order = new int[levels.Length];
        // order[i] receives the source index shown at visual position i, from left to right: the
        // digits, the space, bet, alef, the other space, then "car".
        BidiAlgorithm.ReorderVisual(levels, order);

        Assert.Equal(new byte[] { 2, 2, 2, 1, 1, 1, 1, 2, 2 }, levels);
        Assert.Equal(new[] { 7, 8, 6, 5, 4, 3, 0, 1, 2 }, order);
        // A quick pre-check: a string containing a Hebrew letter may need resolution, while pure
        // Latin does not.
        Assert.True(BidiAlgorithm.MayRequireResolution("a\u05D0"));
        Assert.False(BidiAlgorithm.MayRequireResolution("plain text"));
    }

    [Theory]
    [InlineData(0x61, BidiClass.L, UnicodeScript.Latin, JoiningType.NonJoining)]
    [InlineData(0x0628, BidiClass.AL, UnicodeScript.Arabic, JoiningType.DualJoining)]
    [InlineData(0x0627, BidiClass.AL, UnicodeScript.Arabic, JoiningType.RightJoining)]
    [InlineData(0x05D0, BidiClass.R, UnicodeScript.Hebrew, JoiningType.NonJoining)]
    [InlineData(0x05FF, BidiClass.R, UnicodeScript.Common, JoiningType.NonJoining)]
    [InlineData(0x0301, BidiClass.NSM, UnicodeScript.Common, JoiningType.Transparent)]
    [InlineData(0x200D, BidiClass.BN, UnicodeScript.Common, JoiningType.JoinCausing)]
    [InlineData(0x0661, BidiClass.AN, UnicodeScript.Arabic, JoiningType.NonJoining)]
    [InlineData(0x4E00, BidiClass.L, UnicodeScript.CjK, JoiningType.NonJoining)]
    [InlineData(0x0915, BidiClass.L, UnicodeScript.Indic, JoiningType.NonJoining)]
    [InlineData(0x0E01, BidiClass.L, UnicodeScript.SouthEastAsian, JoiningType.NonJoining)]
    [InlineData(0x0431, BidiClass.L, UnicodeScript.Other, JoiningType.NonJoining)]
    [InlineData(0x20CF, BidiClass.ET, UnicodeScript.Common, JoiningType.NonJoining)]
    [InlineData(0x1F600, BidiClass.ON, UnicodeScript.Common, JoiningType.NonJoining)]
    public void CharacterPropertiesComeFromTheDatabase(int codePoint, BidiClass bidi, UnicodeScript script, JoiningType joining)
    {
        Assert.Equal(bidi, UnicodeData.GetBidiClass(codePoint));
        Assert.Equal(script, UnicodeData.GetScript(codePoint));
        Assert.Equal(joining, UnicodeData.GetJoiningType(codePoint));
    }

    [Fact]
    public void MirroringBracketsAndIgnorables()
    {
        Assert.Equal(')', UnicodeData.GetMirror('('));
        // U+2211 counts as mirrored yet has no mirror character, so GetMirror returns it
        // unchanged.
        Assert.Equal(0x2211, UnicodeData.GetMirror(0x2211));
        Assert.True(UnicodeData.IsMirrored(0x2211));
        Assert.False(UnicodeData.IsMirrored('a'));
        // GetBracketPair gives the opening bracket of the pair and whether the queried character
        // is that opener; a non-bracket gives null.
        Assert.Equal((0x28, true), UnicodeData.GetBracketPair('('));
        Assert.Equal((0x28, false), UnicodeData.GetBracketPair(')'));
        // U+232A pairs with U+3008, its opening bracket's canonical equivalent.
        Assert.Equal((0x3008, false), UnicodeData.GetBracketPair(0x232A));
        Assert.Null(UnicodeData.GetBracketPair('a'));
        Assert.True(UnicodeData.IsDefaultIgnorable(0x200D));
        Assert.True(UnicodeData.IsDefaultIgnorable(0xE0001));
        Assert.False(UnicodeData.IsDefaultIgnorable(' '));
    }

    [Fact]
    public void LineBreakerOffersBreaksAfterSpacesAndHyphensAndForcesThemAfterNewlines()
    {
        // Breaks fall after the hyphen, after each space (the space following "(test)!" included,
        // never inside the brackets), and between the two ideographs. The newline forces a break.
        var segments = new LineBreaker().GetSegments("well-known (test)! next\nline \u4E00\u4E8C");

        Assert.Equal(new[] { "well-", "known ", "(test)! ", "next\n", "line ", "\u4E00", "\u4E8C" },
            segments.Select(s => "well-known (test)! next\nline \u4E00\u4E8C".Substring(s.Start, s.Length)));
        // Segment 3 is "next\n" and segment 1 is "known ".
        Assert.Equal(BreakOpportunity.Mandatory, segments[3].End);
        Assert.Equal(BreakOpportunity.Allowed, segments[1].End);
    }

    /// <summary>
    /// Upper case maps ß to the capital sharp s rather than "SS". Title case lowers the rest of
    /// each word and leaves the letter after an apostrophe lower. Sentence case capitalises after
    /// ". " and "? ". The last row shows that a surrogate pair is cased as one character.
    /// </summary>
    [Theory]
    [InlineData("ΟΔΟΣ ΚΑΙ", LetterCase.Lower, "οδος και")]
    [InlineData("straße", LetterCase.Upper, "STRAẞE")]
    [InlineData("hello wORLD, don't", LetterCase.Title, "Hello World, Don't")]
    [InlineData("aBc", LetterCase.Toggle, "AbC")]
    [InlineData("first one. SECOND one? third", LetterCase.Sentence, "First one. Second one? Third")]
    [InlineData("\U00010428\U00010429 x", LetterCase.Title, "\U00010400\U00010429 X")]
    public void CaseMappingFollowsTheLanguageRules(string text, LetterCase change, string expected)
        => Assert.Equal(expected, TextCasing.Apply(text, change));

    /// <summary>
    /// The range covers indices 0 and 1, which is 'a' and only the high surrogate of U+10428. The
    /// whole pair is uppercased to U+10400, and 'b' at index 3 stays outside the range.
    /// </summary>
    [Fact]
    public void ARangeEndingInsideAPairCasesTheWholeCharacter()
        => Assert.Equal("A\U00010400b", TextCasing.Apply("a\U00010428b", 0, 2, LetterCase.Upper));
}
