/*
 * Declares a class with no state and only an empty constructor.
 */
namespace Solverex.Platform;

public class InMemoryConstruct
{
    public InMemoryConstruct()
    {
    }
}
