/*
 * RunEntry calls the overridable Start hook, whose name Callbacks.Start keeps as a string.
 */
namespace Solverex.CoreEngine.Types;

public class BasicApplication
{
    public static class Callbacks
    {
        public const string Start = nameof(Start);
    }

    protected virtual void Start()
    {
    }

    public void RunEntry()
    {
        Start();
    }
}
