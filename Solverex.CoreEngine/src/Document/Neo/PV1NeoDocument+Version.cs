namespace Solverex.CoreEngine.Document.Neo;

public sealed partial class PV1NeoDocument
{
    private static bool CarriesGraphMetadata(string formatVersion)
    {
        // Graph metadata is carried by the second legacy format and every DOM format except v0.6.
        return formatVersion switch
        {
            LegacyFileVersion2VersionString
                or SolverexNeoDOMBinaryFileFormatV0_5VersionString
                or SolverexNeoDOMBinaryFileFormatV0_7VersionString
                or SolverexNeoDOMBinaryFileFormatV0_8VersionString
                or SolverexNeoDOMBinaryFileFormatV0_9VersionString
                or SolverexNeoDOMBinaryFileFormatV1_0VersionString
                or SolverexNeoDOMBinaryFileFormatV1_1VersionString
                or SolverexNeoDOMBinaryFileFormatV1_2VersionString
                or SolverexNeoDOMBinaryFileFormatV1_3VersionString
                or SolverexNeoDOMBinaryFileFormatV1_4VersionString
                or SolverexNeoDOMBinaryFileFormatV1_5VersionString
                or SolverexNeoDOMBinaryFileFormatV1_6VersionString
                or SolverexNeoDOMBinaryFileFormatV1_7VersionString => true,
            _ => false,
        };
    }

    private static bool CarriesNodePrototype(string formatVersion)
    {
        // v0.7 writes the node's prototype name; earlier history versions do not carry the notion at all.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_7VersionString);
    }

    static bool CarriesNodeCustomData(string formatVersion)
    {
        // v0.7 stores node-owned key-value payloads.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_7VersionString);
    }

    static bool CarriesPackageRecords(string formatVersion)
    {
        // v0.7 introduces the package declaration section.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_7VersionString);
    }

    static bool UsesFreeTextPackageSource(string formatVersion)
    {
        return formatVersion == SolverexNeoDOMBinaryFileFormatV0_7VersionString;
    }

    static bool CarriesResolvedPackageIdentity(string formatVersion)
    {
        // v0.8 writes package records with their resolved version and content hash.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_8VersionString);
    }

    public static bool CarriesNodeAndGraphIdentity(string formatVersion)
    {
        // v0.9 writes explicit node and graph ids.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_9VersionString);
    }

    public static bool OmitsThePreviewFlagWhereItIsNotAChoice(string formatVersion)
    {
        // From v0.9 on the preview flag is left out where it is not a choice.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_9VersionString);
    }

    public static bool CarriesEditorAttributes(string formatVersion)
    {
        // v0.9 persists editor attributes as a named dictionary for documents, graphs and nodes.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_9VersionString);
    }

    public static bool CarriesNodeArchetypes(string formatVersion)
    {
        // v0.9 writes the document's archetype table and each node's archetype id.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_9VersionString);
    }

    public static bool CarriesTypedNodeMembers(string formatVersion)
    {
        // v0.9 writes a declared type for every member.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV0_9VersionString);
    }

    public static bool CarriesDocumentTypeKind(string formatVersion)
    {
        // v1.0 records whether a document defines a procedure, a type, or an archetype model.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_0VersionString);
    }

    public static bool CarriesArrayPinLiterals(string formatVersion)
    {
        // v1.1 serializes array-pin literals.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_1VersionString);
    }

    public static bool CarriesGenericArgumentsAsNodeProperty(string formatVersion)
    {
        // v1.2 writes each archetype's generic arguments.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_2VersionString);
    }

    public static bool CarriesConnectionPayloads(string formatVersion)
    {
        // v1.3 persists connection transition names, condition graphs, and priorities.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_3VersionString);
    }

    public static bool CarriesGraphContainment(string formatVersion)
    {
        // v1.4: graph identities persist their containing type or procedure graph for local type resolution.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_4VersionString);
    }

    public static bool CarriesCustomTypeNameFlag(string formatVersion)
    {
        // v1.5 persists whether the document's display name has been explicitly chosen.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_5VersionString);
    }

    public static bool CarriesArchetypeDeclaringDocument(string formatVersion)
    {
        // v1.6 appends an archetype's declaring document origin string.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_6VersionString);
    }

    /// <summary>
    /// v1.7 persists a procedure graph's ordered generic type-parameter names.
    /// </summary>
    public static bool CarriesGenericTypeParameters(string formatVersion)
    {
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_7VersionString);
    }

    public static bool CarriesDocumentTypeName(string formatVersion)
    {
        // v1.7 persists DocumentMetadata.TypeName - the document's display title.
        return IsAtLeast(formatVersion, SolverexNeoDOMBinaryFileFormatV1_7VersionString);
    }
}
