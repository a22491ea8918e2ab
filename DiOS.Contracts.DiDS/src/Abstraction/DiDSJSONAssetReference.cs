namespace DiOS.Contracts.DiDS.Abstraction;

/// <summary>
/// An asset the document refers to.
/// </summary>
public sealed class DiDSJSONAssetReference
{
}
