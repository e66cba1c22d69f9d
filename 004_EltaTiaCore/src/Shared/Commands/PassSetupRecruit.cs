/*
 * Declares a sealed record deriving from Command that carries no data and takes no constructor
 * arguments.
 */
namespace EltaTia.Core.Commands
{
    public sealed record PassSetupRecruit : Command
    {
        public PassSetupRecruit() { }
    }
}
