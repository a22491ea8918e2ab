using System.Text;

namespace Solverex.CoreEngine.Runtime;

/// <summary>
/// A text writer that hands everything written to it to a handler.
/// </summary>
public sealed class GeneralPurposeRedirectedTextWriter : TextWriter
{
    private readonly Action<string> _handler;

    public GeneralPurposeRedirectedTextWriter(Action<string> handler)
    {
        _handler = handler;
    }

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value) => _handler(value.ToString());

    public override void Write(char[] buffer, int index, int count) => _handler(new string(buffer, index, count));

    public override void Write(string? value)
    {
        if (value != null)
        {
            _handler(value);
        }
    }
}
