namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Code text held as lines, changed by <see cref="CodeChange"/>s.
///
/// <para>A change rebuilds only the lines it touches; every other line keeps its string instance,
/// which is what lets <see cref="LineColouringCache"/> tell an unchanged line by reference.</para>
/// </summary>
public sealed class CodeDocument
{
    private readonly List<string> _lines;

    public CodeDocument(string text = "") => _lines = new List<string>(text.Split('\n'));

    public int LineCount => _lines.Count;

    public string GetLine(int line) => _lines[line];

    /// <summary>Apply <paramref name="change"/> and return the first line it touched.</summary>
    public int Apply(CodeChange change)
    {
        int line = 0;
        int column = change.Offset;
        while (line < _lines.Count - 1 && column > _lines[line].Length)
        {
            column -= _lines[line].Length + 1;
            line++;
        }

        int span = 1;
        foreach (char c in change.RemovedText)
            if (c == '\n')
                span++;

        string joined = string.Join('\n', _lines.GetRange(line, span));
        string replaced = joined[..column] + change.InsertedText + joined[(column + change.RemovedLength)..];
        _lines.RemoveRange(line, span);
        _lines.InsertRange(line, replaced.Split('\n'));
        return line;
    }
}

/// <summary>
/// One splice: at <see cref="Offset"/>, <see cref="RemovedText"/> gives way to
/// <see cref="InsertedText"/>. Swapping the two texts gives the change that undoes it.
/// </summary>
public readonly record struct CodeChange(int Offset, string RemovedText, string InsertedText)
{
    public int RemovedLength => RemovedText.Length;
    public int InsertedLength => InsertedText.Length;
}

/// <summary>The caret and the end of the selection it drags, as character offsets.</summary>
public readonly record struct SelectionState(int Anchor, int Caret);

/// <summary>
/// One undoable step of a <see cref="CodeUndoStack"/>: a coalesced run of edits or a group, with
/// the selection on either side of it.
/// </summary>
public sealed class CodeUndoStep
{
    public CodeUndoStep(EditKind kind, double at, SelectionState before)
    {
        Kind = kind;
        At = at;
        Before = before;
    }

    public EditKind Kind { get; }

    /// <summary>When the step was last extended; coalescing measures from here.</summary>
    public double At { get; set; }

    public SelectionState Before { get; }
    public SelectionState After { get; set; }

    /// <summary>The changes in the order they were made.</summary>
    public List<CodeChange> Changes { get; } = new();

    /// <summary>What undoes the step: the changes last first, each with its texts swapped.</summary>
    public IEnumerable<CodeChange> InverseChanges
    {
        get
        {
            for (int i = Changes.Count - 1; i >= 0; i--)
                yield return new CodeChange(Changes[i].Offset, Changes[i].InsertedText, Changes[i].RemovedText);
        }
    }
}
