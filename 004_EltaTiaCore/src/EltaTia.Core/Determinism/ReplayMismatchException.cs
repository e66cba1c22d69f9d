using System;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// Raised when a replay diverges from its recorded run at the given step.
    /// </summary>
    public sealed class ReplayMismatchException : System.Exception
    {
        public int Step { get; }
        public ReplayMismatchException(int step, string message)
            : base(string.Format("Replay mismatch at step {0}: {1}", step, message)) { Step = step; }
    }
}
