/*
 * Event with no data that, when applied, sets the game state's Window to null.
 */
namespace EltaTia.Core.Events;
public sealed record WindowClosed() : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.Window = null;
	}
}
