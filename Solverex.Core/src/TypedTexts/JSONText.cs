/*
 * Sealed MultilineText subtype that adds no members; only its type distinguishes it.
 */
using Solverex.Core.Primitives;

namespace Solverex.Core.TypedTexts;

public sealed class JSONText : MultilineText
{
    public JSONText()
        : base()
    {
        
    }

    public JSONText(string value)
        : base(value)
    {
        
    }
}
