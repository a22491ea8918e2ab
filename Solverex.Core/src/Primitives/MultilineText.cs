/*
 * Mutable holder of a string Value, left null when built without one.
 */
namespace Solverex.Core.Primitives;

public class MultilineText
{
    public MultilineText()
    {

    }

    public MultilineText(string value)
    {
        Value = value;
    }

    public string Value { get; set; }

}
