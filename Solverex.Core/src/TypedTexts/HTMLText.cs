/*
 * Sealed MultilineText subtype that adds no members; only its type sets it apart.
 */
using Solverex.Core.Primitives;

namespace Solverex.Core.TypedTexts;

public sealed class HTMLText : MultilineText
{
    public HTMLText()
        : base()
    {
        
    }

    public HTMLText(string value)
        : base(value)
    {
        
    }
}
