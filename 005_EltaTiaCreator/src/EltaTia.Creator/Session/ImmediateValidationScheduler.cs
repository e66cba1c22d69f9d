using System;
using EltaTia.Creator.Validation;

namespace EltaTia.Creator.Session
{
    /// <summary>
    /// Default scheduler: runs the whole validation synchronously on the caller's thread
    /// </summary>
    public sealed class ImmediateValidationScheduler : IValidationScheduler
    {
        public void Schedule(WorkspaceSnapshot snapshot, Action<ValidationResult> onDone)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (onDone == null) throw new ArgumentNullException(nameof(onDone));

            onDone(Validator.Validate(snapshot, null));
        }
    }
}
