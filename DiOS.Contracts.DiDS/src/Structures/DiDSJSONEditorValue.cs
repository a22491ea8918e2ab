namespace DiOS.Contracts.DiDS.Structures;

/// <summary>
/// One editor metadata value. Each shape is optional and a value may carry several of them;
/// a vector such as a node location is held in <see cref="Numbers"/>.
/// </summary>
public sealed class DiDSJSONEditorValue
{
    public double? Number { get; set; }
    public bool? Boolean { get; set; }
    public string? Text { get; set; }
    public double[]? Numbers { get; set; }
}
