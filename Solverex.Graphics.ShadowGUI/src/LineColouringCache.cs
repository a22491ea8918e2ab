using System;
using System.Collections.Generic;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// Per-line colouring with the lexer state carried through the document.
    ///
    /// An entry stores the line text and the state on either side, so "is this valid?" is one comparison.
    /// <c>_validPrefix</c> is the first line whose entry may be stale: reading line N needs computing every line up
    /// to N, but once that has been paid a line is only re-lexed when its text or incoming state changes.
    /// </summary>
    internal sealed class LineColouringCache
    {
        private sealed class Entry
        {
            public string Source;
            public object StartState;
            public object EndState;
            public bool Computed;
            public SyntaxSpan[] Spans = Array.Empty<SyntaxSpan>();
        }

        private static readonly SyntaxSpan[] NoSpans = Array.Empty<SyntaxSpan>();
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<SyntaxSpan> _scratch = new List<SyntaxSpan>();
        private ISyntaxColouring _colouring = PlainColouring.Instance;
        /// <summary>
        /// Every entry below this index has been computed against the current text and an unbroken
        /// chain of states.
        /// </summary>
        private int _validPrefix;

        public ISyntaxColouring Colouring
        {
            get => _colouring;
            set
            {
                if (ReferenceEquals(_colouring, value))
                    return;
                _colouring = value ?? PlainColouring.Instance;
                // A new grammar makes every cached state meaningless, so all entries are rebuilt
                // empty at the same count.
                Reset(_entries.Count);
            }
        }

        public void Reset(int lineCount)
        {
            _entries.Clear();
            for (int i = 0; i < lineCount; i++)
                _entries.Add(new Entry());
            _validPrefix = 0;
        }

        public void Apply(CodeChange change, int firstLine)
        {
            // A change removing N newlines replaces N+1 lines at the start and inserts one more per inserted
            // newline. Entries below that are untouched, which is what makes a single-character edit cheap: the
            // next ensure pass re-lexes exactly one line.
            int removedLines = Count('\n', change.RemovedText);
            int insertedLines = Count('\n', change.InsertedText);
            // The guard and the Math.Min let a change at or past the end of the list insert
            // without throwing.
            if (firstLine < _entries.Count)
                _entries.RemoveRange(firstLine, Math.Min(removedLines + 1, _entries.Count - firstLine));
            for (int i = 0; i <= insertedLines; i++)
                _entries.Insert(Math.Min(firstLine + i, _entries.Count), new Entry());
            // Lines above the edit keep their validity. The prefix only moves back, so lines
            // already trusted below the edit are re-checked.
            _validPrefix = Math.Min(_validPrefix, firstLine);
        }

        private static int Count(char c, string text)
        {
            int count = 0;
            for (int i = 0; i < text.Length; i++)
                if (text[i] == c)
                    count++;
            return count;
        }

        /// <summary>
        /// Spans for <paramref name="line"/>, computing any uncomputed predecessors first. Empty for plain
        /// colouring and for lines with nothing worth colouring — the caller treats both as "one run in
        /// <see cref="Palette.Text"/>".
        /// </summary>
        public SyntaxSpan[] SpansFor(int line, CodeDocument document)
        {
            // Plain colouring skips Ensure completely, so the entry list may lag behind the
            // document until a grammar is set.
            if (ReferenceEquals(_colouring, PlainColouring.Instance))
                return NoSpans;
            Ensure(line, document);
            return _entries[line].Spans;
        }

        private void Ensure(int line, CodeDocument document)
        {
            // Padding covers lines the Apply calls did not account for, so indexing by line stays
            // in range.
            while (_entries.Count < document.LineCount)
                _entries.Add(new Entry());
            if (line < _validPrefix)
                return;

            // Resuming from the last valid entry's end state avoids re-walking the prefix. The
            // first line starts from null.
            object state = _validPrefix > 0 ? _entries[_validPrefix - 1].EndState : null;
            for (int i = _validPrefix; i <= line; i++)
            {
                Entry entry = _entries[i];
                string text = document.GetLine(i);
                // The state entering this line is what decides it — not just whether the text changed, because a
                // grammar whose meaning runs across lines (a block comment) must re-lex when the state above it
                // flips. Equal state above an unchanged line means the cached output is still what the lexer would
                // produce.
                if (!entry.Computed || !ReferenceEquals(entry.Source, text) || !Equals(entry.StartState, state))
                {
                    _scratch.Clear();
                    object next = _colouring.ColourLine(text, state, _scratch);
                    entry.Source = text;
                    entry.StartState = state;
                    entry.EndState = next;
                    // Empty results share one array instead of allocating a fresh one per line.
                    entry.Spans = _scratch.Count == 0 ? NoSpans : _scratch.ToArray();
                    entry.Computed = true;
                }
                state = entry.EndState;
            }
            // Only lines up to the requested one become valid; later lines are computed lazily
            // when asked for.
            _validPrefix = line + 1;
        }
    }
}
