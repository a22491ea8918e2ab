#!/usr/bin/env python3
"""Generates src/Unicode/UnicodeData.Tables.cs from the Unicode Character Database.

Reads the UCD text files (Debian package unicode-data, /usr/share/unicode by default) and
writes compact range tables of only the properties UnicodeData's callers read: bidi class,
bidi mirrored, mirroring glyphs, bracket pairs, joining type, script group and
Default_Ignorable_Code_Point.

Usage: python3 tools/gen_unicode_tables.py [ucd-directory]
"""
import os
import re
import sys

UCD = sys.argv[1] if len(sys.argv) > 1 else "/usr/share/unicode"
OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "Unicode", "UnicodeData.Tables.cs")
LIMIT = 0x110000

BIDI = ["L", "R", "AL", "EN", "ES", "ET", "AN", "CS", "NSM", "BN", "B", "S", "WS", "ON",
        "LRE", "LRO", "RLE", "RLO", "PDF", "LRI", "RLI", "FSI", "PDI"]
JOINING = {"U": 0, "T": 1, "D": 2, "R": 3, "L": 4, "C": 5}
SCRIPT_GROUPS = ["Common", "Latin", "Arabic", "Hebrew", "CjK", "Indic", "SouthEastAsian", "Other"]
SCRIPTS = {
    "Common": "Common", "Inherited": "Common", "Unknown": "Common",
    "Latin": "Latin", "Arabic": "Arabic", "Hebrew": "Hebrew",
    "Han": "CjK", "Hiragana": "CjK", "Katakana": "CjK", "Hangul": "CjK", "Bopomofo": "CjK",
    "Devanagari": "Indic", "Bengali": "Indic", "Gurmukhi": "Indic", "Gujarati": "Indic",
    "Oriya": "Indic", "Tamil": "Indic", "Telugu": "Indic", "Kannada": "Indic",
    "Malayalam": "Indic", "Sinhala": "Indic",
    "Thai": "SouthEastAsian", "Lao": "SouthEastAsian", "Khmer": "SouthEastAsian",
    "Myanmar": "SouthEastAsian",
}


def lines(name):
    with open(os.path.join(UCD, name), encoding="utf-8") as f:
        for raw in f:
            yield raw.rstrip("\n")


def parse_range(text):
    parts = text.strip().split("..")
    first = int(parts[0], 16)
    return first, int(parts[-1], 16)


def aliases(prop):
    """Maps long and short value names of a property to the short name."""
    result = {}
    for line in lines("PropertyValueAliases.txt"):
        fields = [f.strip() for f in line.split("#")[0].split(";")]
        if len(fields) >= 3 and fields[0] == prop:
            for name in fields[1:]:
                result[name] = fields[1]
    return result


def fill(name, convert, default):
    """Property value per code point: @missing defaults first, then the listed ranges."""
    values = [default] * LIMIT
    for line in lines(name):
        missing = re.match(r"#\s*@missing:\s*([0-9A-F.]+)\s*;\s*(\S+)", line)
        if missing:
            first, last = parse_range(missing.group(1))
            values[first:last + 1] = [convert(missing.group(2))] * (last - first + 1)
            continue
        data = line.split("#")[0]
        if ";" not in data:
            continue
        fields = [f.strip() for f in data.split(";")]
        first, last = parse_range(fields[0])
        values[first:last + 1] = [convert(fields[1])] * (last - first + 1)
    return values


def flag(name, prop):
    values = [0] * LIMIT
    for line in lines(name):
        fields = [f.strip() for f in line.split("#")[0].split(";")]
        if len(fields) >= 2 and fields[1] == prop:
            first, last = parse_range(fields[0])
            values[first:last + 1] = [1] * (last - first + 1)
    return values


def runs(values):
    starts, kinds = [], []
    for cp, value in enumerate(values):
        if not kinds or kinds[-1] != value:
            starts.append(cp)
            kinds.append(value)
    return starts, kinds


def array(kind, name, items, hexadecimal):
    text = ", ".join(("0x%X" % v) if hexadecimal else str(v) for v in items)
    wrapped, line = [], "       "
    for item in text.split(" "):
        if len(line) + len(item) > 110:
            wrapped.append(line)
            line = "       "
        line += " " + item
    wrapped.append(line)
    return "    private static readonly %s[] %s =\n    {\n%s\n    };\n" % (kind, name, "\n".join(wrapped))


def main():
    bc = aliases("bc")
    jt = aliases("jt")
    bidi = fill("extracted/DerivedBidiClass.txt", lambda v: BIDI.index(bc[v]), 0)
    joining = fill("extracted/DerivedJoiningType.txt", lambda v: JOINING[jt[v]], 0)
    script = fill("Scripts.txt", lambda v: SCRIPT_GROUPS.index(SCRIPTS.get(v, "Other")), 0)
    ignorable = flag("DerivedCoreProperties.txt", "Default_Ignorable_Code_Point")

    mirrored = [0] * LIMIT
    canonical = {}
    for line in lines("UnicodeData.txt"):
        fields = line.split(";")
        if len(fields) > 9 and fields[9] == "Y":
            mirrored[int(fields[0], 16)] = 1
        if fields[5] and not fields[5].startswith("<") and " " not in fields[5]:
            canonical[int(fields[0], 16)] = int(fields[5], 16)

    mirrors = []
    for line in lines("BidiMirroring.txt"):
        fields = [f.strip() for f in line.split("#")[0].split(";")]
        if len(fields) == 2:
            mirrors.append((int(fields[0], 16), int(fields[1], 16)))
    brackets = []
    for line in lines("BidiBrackets.txt"):
        fields = [f.strip() for f in line.split("#")[0].split(";")]
        if len(fields) == 3:
            # A pair is named by its opening bracket, canonical equivalents joined (BD16), so
            # both brackets of a pair share one value.
            code, pair, opens = int(fields[0], 16), int(fields[1], 16), fields[2] == "o"
            opening = code if opens else pair
            brackets.append((code, canonical.get(opening, opening), opens))
    mirrors.sort()
    brackets.sort()

    version = re.search(r"\d+\.\d+\.\d+", next(lines("extracted/DerivedBidiClass.txt"))).group(0)
    out = ["// <auto-generated>",
           "// Made by tools/gen_unicode_tables.py from the Unicode Character Database files",
           "// (DerivedBidiClass, DerivedJoiningType, Scripts, DerivedCoreProperties, UnicodeData,",
           "// BidiMirroring, BidiBrackets). Do not edit; run the script again.",
           "// Unicode " + version,
           "// </auto-generated>",
           "",
           "namespace Solverex.Graphics.Canvas.Text.Unicode;",
           "",
           "public static partial class UnicodeData",
           "{"]
    for name, values in (("Bidi", bidi), ("Joining", joining), ("Script", script)):
        starts, kinds = runs(values)
        out.append(array("int", name + "Starts", starts, True))
        out.append(array("byte", name + "Values", kinds, False))
    for name, values in (("Mirrored", mirrored), ("Ignorable", ignorable)):
        starts, kinds = runs(values)
        # Every table begins with an excluded run at U+0000, so even indices are outside.
        assert kinds[0] == 0
        out.append(array("int", name + "Starts", starts, True))
    out.append(array("int", "MirrorFrom", [m[0] for m in mirrors], True))
    out.append(array("int", "MirrorTo", [m[1] for m in mirrors], True))
    out.append(array("int", "BracketFrom", [b[0] for b in brackets], True))
    out.append(array("int", "BracketPair", [b[1] for b in brackets], True))
    out.append(array("bool", "BracketOpen", ["true" if b[2] else "false" for b in brackets], False).replace("'", ""))
    out[-1] = out[-1].rstrip("\n")
    out.append("}")
    with open(OUT, "w", encoding="utf-8", newline="\n") as f:
        f.write("\n".join(out) + "\n")


if __name__ == "__main__":
    main()
