using EltaTia.Core.Commands;

namespace EltaTia.Client.Input;

/// <summary>
/// The command a pick produced, with the interaction step that follows it, if any.
/// </summary>
public sealed class PickOutcome
{
    public Command Command { get; }
    /// <summary>
    /// Null when no interaction step follows.
    /// </summary>
    public Interaction? Next { get; }
    /// <summary>
    /// Only code in this assembly can create outcomes.
    /// </summary>
    internal PickOutcome(Command command, Interaction? next) { Command = command; Next = next; }
}
