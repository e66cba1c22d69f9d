/*
 * Declares MulliganDone, a command record that carries no data of its own.
 */
namespace EltaTia.Core.Commands
{
    public sealed record MulliganDone : Command;
}
