namespace EltaTia.Creator.Documents
{
    /// <summary>
    /// A single undo/redo entry carrying several <see cref="EditCommand"/>s - a cascade that must undo and redo
    /// as one step. The children are applied in order and reverted in reverse order against the same workspace.
    /// </summary>
    internal sealed class BatchCommand : EditCommand
    {
        private readonly EditCommand[] _commands;

        public BatchCommand(string label, EditCommand[] commands)
        {
            Label = label;
            _commands = commands;
        }

        public override string Label { get; }

        internal override void Apply(Workspace workspace)
        {
            // Counts only children whose Apply returned, so the rollback below reverts exactly
            // those and never the child that threw.
            int applied = 0;
            try
            {
                while (applied < _commands.Length)
                {
                    _commands[applied].Apply(workspace);
                    applied++;
                }
            }
            catch
            {
                // Roll the children that did apply back, so the failed cascade leaves the workspace as it was
                // rather than half-applied.
                for (int i = applied - 1; i >= 0; i--)
                    _commands[i].Revert(workspace);
                throw;
            }
        }

        internal override void Revert(Workspace workspace)
        {
            // Reverse order, so later steps of the cascade are reverted before the earlier steps
            // they were applied on top of.
            for (int i = _commands.Length - 1; i >= 0; i--)
                _commands[i].Revert(workspace);
        }
    }
}
