/*
 * Two immutable record structs carry the inputs of a text search and the fields of one reported
 * match.
 */
namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Every option defaults to false, so only Text must be supplied.
/// </summary>
public readonly record struct FindRequest(
    string Text,
    bool MatchCase = false,
    bool WholeWords = false,
    bool Backwards = false,
    bool Regex = false,
    bool SelectionOnly = false);

/// <summary>
/// Payload defaults to null, and record equality compares all four fields.
/// </summary>
public readonly record struct FindResult(
    string Text,
    string Context,
    string Location,
    object? Payload = null);
