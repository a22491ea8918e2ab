namespace Solverex.Graphics.Canvas.Text.Unicode;

/// <summary>
/// Base direction of a paragraph; <see cref="Unknown"/> resolves it from the text (P2/P3).
/// </summary>
public enum TextDirection
{
    Unknown,
    LeftToRight,
    RightToLeft,
}

/// <summary>
/// The Bidi_Class property of UAX #9.
/// </summary>
public enum BidiClass : byte
{
    L, R, AL,
    EN, ES, ET, AN, CS, NSM, BN,
    B, S, WS, ON,
    LRE, LRO, RLE, RLO, PDF,
    LRI, RLI, FSI, PDI,
}

/// <summary>
/// Scripts grouped by how the shaper treats them. Inherited and Unknown characters read as
/// <see cref="Common"/>; scripts with no group of their own read as <see cref="Other"/>.
/// </summary>
public enum UnicodeScript : byte
{
    Common,
    Latin,
    Arabic,
    Hebrew,
    CjK,
    Indic,
    SouthEastAsian,
    Other,
}

/// <summary>
/// The Joining_Type property of ArabicShaping.txt.
/// </summary>
public enum JoiningType : byte
{
    NonJoining,
    Transparent,
    DualJoining,
    RightJoining,
    LeftJoining,
    JoinCausing,
}

/// <summary>
/// A change of letter case applied by <see cref="TextCasing"/>.
/// </summary>
public enum LetterCase
{
    Lower,
    Upper,
    Title,
    Sentence,
    Toggle,
}
