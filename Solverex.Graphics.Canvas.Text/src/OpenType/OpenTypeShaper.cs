/*
 * Runs OpenType shaping over a glyph buffer in two passes: Shape sets per-glyph feature masks and
 * applies GSUB lookups, and Position applies GPOS lookups. Both passes walk the same ordered
 * feature plan that BuildFeaturePlan builds from the script and the requested features. Lookup
 * indices are found per script and feature tag and then cached. Position does not set masks
 * itself. It reads the FeatureMask values Shape left on each glyph, so Shape is called first on
 * the same buffer.
 */
using Solverex.Graphics.Canvas.Text.Unicode;

namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>
/// Applies the default GSUB and GPOS features to a glyph buffer.  Common
/// features come first, then script-specific forms, then the requested
/// typographic features, and finally the positioning features.
/// </summary>
public sealed class OpenTypeShaper
{
    /// <summary>
    /// Each form is a separate bit, and MaskDefault is set on every glyph. This lets an Arabic
    /// glyph carry its joining form and the default bit together, such as 2|16 = 18 for an initial
    /// form.
    /// </summary>
    private const uint MaskIsolated = 1u;
    private const uint MaskInitial = 2u;
    private const uint MaskMedial = 4u;
    private const uint MaskFinal = 8u;
    private const uint MaskDefault = 16u;

    private readonly GsubTable? _gsub;
    private readonly GposTable? _gpos;
    private readonly GdefTable? _gdef;
    /// <summary>
    /// These caches are keyed by script and feature tag and built on first use. The concurrent
    /// dictionaries let one shaper be shared across threads.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string ScriptTag, string FeatureTag), int[]> _substitutionPlans = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string ScriptTag, string FeatureTag), int[]> _positioningPlans = new();

    private OpenTypeShaper(GsubTable? gsub, GposTable? gpos, GdefTable? gdef)
    {
        _gsub = gsub;
        _gpos = gpos;
        _gdef = gdef;
    }

    /// <summary>Creates a shaper from raw SFNT bytes, or null when the face has neither GSUB nor GPOS.</summary>
    public static OpenTypeShaper? Create(byte[] fontData, int faceOffset = 0)
    {
        // This returns null when the tables cannot be loaded. It also returns null when the face
        // has neither GSUB nor GPOS; a face with only GDEF produces no shaper.
        OpenTypeFontTables? tables = OpenTypeFontTables.Load(fontData, faceOffset);
        if (tables is null) return null;
        GsubTable? gsub = GsubTable.Load(tables);
        GposTable? gpos = GposTable.Load(tables);
        GdefTable? gdef = GdefTable.Load(tables);
        return gsub is null && gpos is null ? null : new OpenTypeShaper(gsub, gpos, gdef);
    }

    /// <summary>True when the face provides any glyph substitution.</summary>
    public bool HasSubstitution => _gsub is not null;
    /// <summary>True when the face provides any glyph positioning.</summary>
    public bool HasPositioning => _gpos is not null;
    /// <summary>The face's glyph definition table, if any.</summary>
    public GdefTable? GlyphDefinitions => _gdef;

    /// <summary>Applies the default substitution features.</summary>
    public void Shape(GlyphBuffer buffer, System.ReadOnlySpan<int> codePoints, UnicodeScript script, ShapingFeatures features)
    {
        if (buffer.Count == 0) return;
        ClassifyGlyphs(buffer);
        // Masks are assigned before the GSUB check, so a face with only GPOS still gets masks for
        // Position to read.
        AssignFeatureMasks(buffer, codePoints, script);
        if (_gsub is null) return;

        // Script tags without a dedicated mapping fall back to "latn".
        string scriptTag = GetScriptTag(script);

        foreach ((string tag, uint mask, int value) in BuildFeaturePlan(script, features))
        {
            foreach (int lookupIndex in GetSubstitutionLookups(scriptTag, tag))
            {
                // Features run in plan order, and each feature's lookups run in the order the
                // table returns them. Later features therefore see the output of earlier ones.
                _gsub.Apply(lookupIndex, buffer, _gdef, mask, value);
                // Glyph classes are recomputed after every lookup, so each glyph's Class matches
                // its current glyph id after substitutions.
                ClassifyGlyphs(buffer);
            }
        }
    }

    /// <summary>Applies the default GPOS positioning features.</summary>
    public void Position(GlyphBuffer buffer, UnicodeScript script, ShapingFeatures features)
    {
        if (_gpos is null || buffer.Count == 0) return;
        string scriptTag = GetScriptTag(script);

        // The plan value is ignored here; only the tag and mask reach GPOS.
        foreach ((string tag, uint mask, int _) in BuildFeaturePlan(script, features))
        {
            foreach (int lookupIndex in GetPositioningLookups(scriptTag, tag))
                _gpos.Apply(lookupIndex, buffer, _gdef, mask);
        }
    }

    private void ClassifyGlyphs(GlyphBuffer buffer)
    {
        if (_gdef is null) return;
        // Without GDEF, glyph classes are left untouched.
        for (int index = 0; index < buffer.Count; index++) buffer[index].Class = _gdef.GetGlyphClass(buffer[index].GlyphId);
    }

    private static System.Collections.Generic.List<(string Tag, uint Mask, int Value)> BuildFeaturePlan(UnicodeScript script, ShapingFeatures features)
    {
        // Order matters: common features come first, then script forms, user features, explicit
        // settings and positioning. A mask of uint.MaxValue means the feature is not restricted to
        // any joining form.
        var plan = new System.Collections.Generic.List<(string, uint, int)>
        {
            ("ccmp", uint.MaxValue, 1),
            ("locl", uint.MaxValue, 1),
        };

        if (script == UnicodeScript.Arabic)
        {
            // Only these four entries use form masks, matching the bits that AssignFeatureMasks
            // sets.
            plan.Add(("isol", MaskIsolated, 1));
            plan.Add(("init", MaskInitial, 1));
            plan.Add(("medi", MaskMedial, 1));
            plan.Add(("fina", MaskFinal, 1));
            plan.Add(("rlig", uint.MaxValue, 1));
            plan.Add(("mset", uint.MaxValue, 1));
        }

        if (script is UnicodeScript.Indic or UnicodeScript.SouthEastAsian)
        {
            plan.Add(("nukt", uint.MaxValue, 1));
            plan.Add(("akhn", uint.MaxValue, 1));
            plan.Add(("rphf", uint.MaxValue, 1));
            plan.Add(("blwf", uint.MaxValue, 1));
            plan.Add(("half", uint.MaxValue, 1));
            plan.Add(("vatu", uint.MaxValue, 1));
            plan.Add(("pres", uint.MaxValue, 1));
            plan.Add(("abvs", uint.MaxValue, 1));
            plan.Add(("blws", uint.MaxValue, 1));
            plan.Add(("psts", uint.MaxValue, 1));
            plan.Add(("haln", uint.MaxValue, 1));
        }

        if (features.Ligatures)
        {
            plan.Add(("liga", uint.MaxValue, 1));
            plan.Add(("clig", uint.MaxValue, 1));
        }

        if (features.DiscretionaryLigatures)
            plan.Add(("dlig", uint.MaxValue, 1));
        if (features.ContextualAlternates)
            plan.Add(("calt", uint.MaxValue, 1));
        if (features.SmallCaps)
        {
            plan.Add(("smcp", uint.MaxValue, 1));
            plan.Add(("c2sc", uint.MaxValue, 1));
        }
        if (features.OldstyleFigures)
            plan.Add(("onum", uint.MaxValue, 1));
        if (features.TabularFigures)
            plan.Add(("tnum", uint.MaxValue, 1));
        if (features.SlashedZero)
            plan.Add(("zero", uint.MaxValue, 1));
        if (features.Fractions)
            plan.Add(("frac", uint.MaxValue, 1));
        foreach (string feature in features.AdditionalFeatures)
            plan.Add((feature, uint.MaxValue, 1));
        // Explicit numeric/on/off tags supersede the named helpers.  A zero
        // value disables a helper-added feature and suppresses script defaults
        // for that tag.
        foreach (OpenTypeFeatureSetting setting in features.FeatureSettings)
        {
            // A zero or empty-tag setting adds nothing here. Zero values are handled in
            // ApplyOverrides, which removes every entry with that tag.
            if (setting.Value == 0 || string.IsNullOrEmpty(setting.Tag)) continue;
            plan.Add((setting.Tag, uint.MaxValue, setting.Value));
        }

        if (features.Kerning)
        {
            plan.Add(("kern", uint.MaxValue, 1));
            plan.Add(("dist", uint.MaxValue, 1));
        }
        if (features.MarkPositioning)
        {
            plan.Add(("mark", uint.MaxValue, 1));
            plan.Add(("mkmk", uint.MaxValue, 1));
            plan.Add(("abvm", uint.MaxValue, 1));
            plan.Add(("blwm", uint.MaxValue, 1));
        }
        if (script == UnicodeScript.Arabic)
            plan.Add(("curs", uint.MaxValue, 1));

        // Overrides are applied after every entry is added, so a setting can disable or revalue a
        // helper or script default at its original position.
        ApplyOverrides(plan, features.FeatureSettings);
        return plan;
    }

    private static void ApplyOverrides(System.Collections.Generic.List<(string Tag, uint Mask, int Value)> plan, System.Collections.Generic.IReadOnlyList<OpenTypeFeatureSetting> settings)
    {
        if (settings.Count == 0) return;
        // The loop walks backwards so RemoveAt does not shift entries still to be visited. When a
        // tag appears in several settings, the last one wins.
        for (int index = plan.Count - 1; index >= 0; index--)
        {
            int value = plan[index].Value;
            bool overridden = false;
            for (int setting = 0; setting < settings.Count; setting++)
            {
                if (!string.Equals(settings[setting].Tag, plan[index].Tag, System.StringComparison.Ordinal)) continue;
                value = settings[setting].Value;
                overridden = true;
            }
            if (!overridden) continue;
            // For example, with Ligatures on and the setting liga=0, the liga entry is dropped
            // entirely. With liga=2, both liga entries get the value 2.
            if (value == 0) plan.RemoveAt(index);
            else plan[index] = (plan[index].Tag, plan[index].Mask, value);
        }

        // Later entries that repeat an earlier tag and mask are removed, keeping the first
        // position. The liga=2 setting appended at the settings step is dropped, and the helper's
        // earlier liga remains.
        for (int index = plan.Count - 1; index >= 1; index--)
        {
            for (int earlier = 0; earlier < index; earlier++)
            {
                if (!string.Equals(plan[index].Tag, plan[earlier].Tag, System.StringComparison.Ordinal) || plan[index].Mask != plan[earlier].Mask) continue;
                plan.RemoveAt(index);
                break;
            }
        }
    }

    private System.Collections.Generic.IReadOnlyList<int> GetSubstitutionLookups(string scriptTag, string featureTag)
    {
        if (_gsub is null) return System.Array.Empty<int>();
        // Only the script tag and feature tag are used; the language system is passed as null. The
        // result is copied into an array so the cached value is fixed.
        return _substitutionPlans.GetOrAdd((scriptTag, featureTag), key =>
            new System.Collections.Generic.List<int>(_gsub.GetLookupIndices(key.ScriptTag, null, new[] { key.FeatureTag })).ToArray());
    }

    private System.Collections.Generic.IReadOnlyList<int> GetPositioningLookups(string scriptTag, string featureTag)
    {
        if (_gpos is null) return System.Array.Empty<int>();
        return _positioningPlans.GetOrAdd((scriptTag, featureTag), key =>
            new System.Collections.Generic.List<int>(_gpos.GetLookupIndices(key.ScriptTag, null, new[] { key.FeatureTag })).ToArray());
    }

    /// <summary>
    /// Indic maps to "dev2" and SouthEastAsian to "thai"; any other script maps to "latn".
    /// </summary>
    public static string GetScriptTag(UnicodeScript script) => script switch
    {
        UnicodeScript.Arabic => "arab",
        UnicodeScript.Hebrew => "hebr",
        UnicodeScript.CjK => "hani",
        UnicodeScript.Indic => "dev2",
        UnicodeScript.SouthEastAsian => "thai",
        _ => "latn"
    };

    private static void AssignFeatureMasks(GlyphBuffer buffer, System.ReadOnlySpan<int> codePoints, UnicodeScript script)
    {
        for (int index = 0; index < buffer.Count; index++) buffer[index].FeatureMask = MaskDefault;
        // Joining forms need exactly one code point per glyph. If the lengths differ, or the
        // script is not Arabic, every glyph keeps only MaskDefault.
        if (script != UnicodeScript.Arabic || codePoints.Length != buffer.Count) return;

        for (int index = 0; index < buffer.Count; index++)
        {
            JoiningType joining = UnicodeData.GetJoiningType(codePoints[index]);
            // Transparent code points, such as combining marks, get no form bit and are skipped
            // when finding neighbours. A mark between two letters therefore does not break their
            // join.
            if (joining == JoiningType.Transparent)
            {
                buffer[index].FeatureMask = MaskDefault;
                continue;
            }

            int before = PreviousNonTransparent(codePoints, index);
            int after = NextNonTransparent(codePoints, index);
            // A join on each side needs both partners: the neighbour must join toward this glyph,
            // and this glyph must join toward the neighbour.
            bool hasBefore = before >= 0 && CanJoinFollowing(UnicodeData.GetJoiningType(codePoints[before])) && CanJoinPreceding(joining);
            bool hasAfter = after >= 0 && CanJoinPreceding(UnicodeData.GetJoiningType(codePoints[after])) && CanJoinFollowing(joining);
            // For example, with three dual-joining letters in a row, the first has only a
            // following partner and becomes Initial (18). The middle becomes Medial (20), and the
            // last becomes Final (24).
            uint form = hasBefore && hasAfter ? MaskMedial
                      : hasBefore ? MaskFinal
                      : hasAfter ? MaskInitial
                      : MaskIsolated;
            buffer[index].FeatureMask = form | MaskDefault;
        }
    }

    /// <summary>
    /// This reports whether the glyph can connect to the character before it.
    /// </summary>
    private static bool CanJoinPreceding(JoiningType type) =>
        type is JoiningType.DualJoining or JoiningType.RightJoining or JoiningType.JoinCausing;

    /// <summary>
    /// This reports whether the glyph can connect to the character after it.
    /// </summary>
    private static bool CanJoinFollowing(JoiningType type) =>
        type is JoiningType.DualJoining or JoiningType.LeftJoining or JoiningType.JoinCausing;

    private static int PreviousNonTransparent(System.ReadOnlySpan<int> codePoints, int index)
    {
        // This returns -1 when only transparent code points precede, so the glyph has no join on
        // that side.
        for (int previous = index - 1; previous >= 0; previous--)
            if (UnicodeData.GetJoiningType(codePoints[previous]) != JoiningType.Transparent) return previous;
        return -1;
    }

    private static int NextNonTransparent(System.ReadOnlySpan<int> codePoints, int index)
    {
        for (int next = index + 1; next < codePoints.Length; next++)
            if (UnicodeData.GetJoiningType(codePoints[next]) != JoiningType.Transparent) return next;
        return -1;
    }
}
