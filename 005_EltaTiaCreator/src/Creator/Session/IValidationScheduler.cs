using EltaTia.Creator.Validation;

namespace EltaTia.Creator.Session;

/// <summary>
/// Runs the validation of a workspace snapshot and reports its result.
/// </summary>
public interface IValidationScheduler
{
    /// <summary>
    /// Validates the snapshot and reports the result through the callback.
    /// </summary>
    void Schedule(WorkspaceSnapshot snapshot, System.Action<ValidationResult> onDone);
}
