namespace DiOS.Contracts.DiDS.Structures;

/// <summary>
/// One input or output pin declared by a node archetype.
/// </summary>
public sealed class DiDSJSONArchetypePin
{
    public string? Name { get; set; }
    public string? TypeName { get; set; }
    public bool IsGenericSelector { get; set; }
    public string? DeclaredDefault { get; set; }
}
