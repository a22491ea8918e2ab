namespace DiOS.Contracts.DiDS.Structures;

/// <summary>
/// A node archetype: the symbol a node instance refers to by <c>ArchetypeId</c>, with its pins.
/// </summary>
public sealed class DiDSJSONNodeArchetype
{
    public int Id { get; set; }
    public string? SymbolIdentifier { get; set; }
    public string? Title { get; set; }
    public string? DeclaringTypeName { get; set; }
    public string? DeclaringDocument { get; set; }
    public DiDSJSONArchetypePin[] Inputs { get; set; } = [];
    public DiDSJSONArchetypePin[] Outputs { get; set; } = [];
    public string[]? GenericParameters { get; set; }
}
