using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// Per-<see cref="CodeDocument"/> edit history. It works in <see cref="CodeChange"/> records, which apply forwards
    /// and backwards exactly — so one mechanism covers typing, deleting and formatting alike, where the recorder
    /// snapshots would need a copy of the whole document per step.
    /// 
    /// Character runs of the same kind coalesce while the pauses between them stay under
    /// <see cref="CoalesceSeconds"/>, so undo is one word rather than one keystroke. A group records everything
    /// between Begin and End as a single step, which is what format-document uses. Committing new edits discards the
    /// redo branch, and the step count is capped — a long soak must not grow this.
    /// </summary>
    public sealed class CodeUndoStack
    {
        private readonly List<CodeUndoStep> _undo = new List<CodeUndoStep>();
        private readonly List<CodeUndoStep> _redo = new List<CodeUndoStep>();
        private CodeUndoStep _group;
        private SelectionState _groupBefore;
        private int _groupDepth;

        /// <summary>Pauses longer than this start a new undo step instead of joining the previous one.</summary>
        public double CoalesceSeconds { get; set; } = 1.0;

        /// <summary>Maximum remembered steps.</summary>
        public int Limit { get; set; } = 500;

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;
        public int UndoCount => _undo.Count;
        public int RedoCount => _redo.Count;

        /// <summary>Record one change. A new edit invalidates the redo branch.</summary>
        public void Record(CodeChange change, EditKind kind, double now, SelectionState before, SelectionState after)
        {
            // Any new record, including one inside a group, discards the redo branch, so redo only
            // survives a run of undo and redo calls.
            _redo.Clear();
            if (_groupDepth > 0)
            {
                // The group step is created lazily on the first change, so a Begin/End pair that
                // records nothing leaves no empty step behind.
                if (_group == null)
                {
                    // A group is always kind Other, so it never coalesces with the typing step
                    // before it or after it.
                    _group = new CodeUndoStep(EditKind.Other, now, _groupBefore);
                    _undo.Add(_group);
                    // Trimming the oldest step keeps the count at Limit; with the default of 500,
                    // the 501st step drops step zero.
                    if (_undo.Count > Limit)
                        _undo.RemoveAt(0);
                }
                _group.Changes.Add(change);
                _group.After = after;
                return;
            }

            if (_undo.Count > 0)
            {
                CodeUndoStep previous = _undo[_undo.Count - 1];
                // Other never coalesces. Same-kind edits join only inside the window and only when
                // contiguous, so typing elsewhere after a click starts a new step.
                if (previous.Kind == kind && kind != EditKind.Other
                    && now - previous.At < CoalesceSeconds && Adjacent(previous, change))
                {
                    previous.Changes.Add(change);
                    // Refreshing At makes the window measure the gap since the last keystroke, not
                    // since the run began, so a steady typist keeps extending one step.
                    previous.At = now;
                    previous.After = after;
                    return;
                }
            }

            CodeUndoStep step = new CodeUndoStep(kind, now, before) { After = after };
            step.Changes.Add(change);
            _undo.Add(step);
            if (_undo.Count > Limit)
                _undo.RemoveAt(0);
        }

        /// <summary>Successive inserts must continue where the last one ended; successive deletes may either continue or repeat.</summary>
        private static bool Adjacent(CodeUndoStep step, CodeChange change)
        {
            CodeChange last = step.Changes[step.Changes.Count - 1];
            switch (step.Kind)
            {
                case EditKind.Typing:
                    // Typing "ab" at offset 10 followed by "c" joins only if "c" lands at 11,
                    // right after the last insert.
                    return change.Offset == last.Offset + last.InsertedLength;
                case EditKind.Deleting:
                    // Backspace ends where the previous delete began (delete 9 then 8), and
                    // forward delete repeats at the same offset.
                    return change.Offset + change.RemovedLength == last.Offset || change.Offset == last.Offset;
                default:
                    return false;
            }
        }

        /// <summary>Stop the next edit joining the last step even within the coalesce window — called when the caret is moved on its own.</summary>
        public void BreakRun()
        {
            // Negative infinity makes now minus At infinite, so it always fails the window test.
            if (_undo.Count > 0)
                _undo[_undo.Count - 1].At = double.NegativeInfinity;
        }

        public void BeginGroup(SelectionState before)
        {
            // Only the outermost Begin captures the before-selection; nested groups fold into it.
            if (_groupDepth++ == 0)
            {
                _group = null;
                _groupBefore = before;
            }
        }

        public void EndGroup(SelectionState after)
        {
            // An unmatched End is ignored rather than letting the depth go negative.
            if (_groupDepth == 0)
                return;
            if (--_groupDepth > 0)
                return;
            if (_group != null)
            {
                _group.After = after;
                // A finished group must not absorb the next keystroke, so its timestamp is pushed
                // out of the coalesce window.
                _group.At = double.NegativeInfinity;
            }
            _group = null;
        }

        /// <summary>The step an undo would reverse, moved onto the redo branch. The caller applies <see cref="CodeUndoStep.InverseChanges"/>.</summary>
        public CodeUndoStep PopUndo()
        {
            if (_undo.Count == 0)
                return null;
            CodeUndoStep step = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            _redo.Add(step);
            return step;
        }

        public CodeUndoStep PopRedo()
        {
            if (_redo.Count == 0)
                return null;
            CodeUndoStep step = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            // A redone step is closed to coalescing, or new typing could merge into a step that
            // redo restored.
            step.At = double.NegativeInfinity;
            _undo.Add(step);
            return step;
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
            _group = null;
            // _groupBefore is left as it stands; the next outermost BeginGroup overwrites it.
            _groupDepth = 0;
        }
    }
}
