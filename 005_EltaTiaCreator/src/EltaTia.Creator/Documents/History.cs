using System;
using System.Collections.Generic;

namespace EltaTia.Creator.Documents
{
    /// <summary>
    /// The workspace's single linear undo/redo stack. Recording a new edit discards the redo history.
    /// </summary>
    public sealed class History
    {
        private readonly Workspace _workspace;
        private readonly Stack<EditCommand> _undo = new Stack<EditCommand>();
        private readonly Stack<EditCommand> _redo = new Stack<EditCommand>();

        internal History(Workspace workspace)
        {
            _workspace = workspace;
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public string UndoLabel => CanUndo ? _undo.Peek().Label : null;
        public string RedoLabel => CanRedo ? _redo.Peek().Label : null;

        /// <summary>Reverts the most recent edit and moves it to redo history.</summary>
        public void Undo()
        {
            if (!CanUndo)
                throw new InvalidOperationException("Nothing to undo.");

            // Peek rather than Pop, so a Revert that throws leaves the command on the undo stack
            // and both stacks unchanged.
            EditCommand command = _undo.Peek();
            command.Revert(_workspace);
            _undo.Pop();
            _redo.Push(command);
            // Raised after the stacks are updated, so listeners read the new CanUndo, CanRedo and
            // labels.
            _workspace.NotifyChanged();
        }

        /// <summary>Reapplies the next edit and moves it back to undo history.</summary>
        public void Redo()
        {
            if (!CanRedo)
                throw new InvalidOperationException("Nothing to redo.");

            // Peek rather than Pop, so an Apply that throws leaves the command on the redo stack.
            EditCommand command = _redo.Peek();
            command.Apply(_workspace);
            _redo.Pop();
            _undo.Push(command);
            _workspace.NotifyChanged();
        }

        public void Clear()
        {
            ClearSilently();
            _workspace.NotifyChanged();
        }

        /// <summary>Clears both stacks without raising a workspace change notification.</summary>
        internal void ClearSilently()
        {
            _undo.Clear();
            _redo.Clear();
        }

        internal void Record(EditCommand command)
        {
            // The command is pushed as already applied. Record neither applies it nor raises a
            // change notification.
            _undo.Push(command);
            // Redo entries were built on the state this edit replaces, so they can no longer be
            // reapplied.
            _redo.Clear();
        }
    }
}
