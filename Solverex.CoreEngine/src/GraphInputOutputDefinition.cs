namespace Solverex.CoreEngine;

/// <summary>
/// A named graph input or output: a value together with the type it is declared as.
/// </summary>
public class GraphInputOutputDefinition
{
    public string? Name { get; set; }
    public object Value { get; set; }
    public Type ValueType { get; set; }
}
