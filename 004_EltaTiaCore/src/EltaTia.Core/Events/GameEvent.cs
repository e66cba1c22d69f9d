namespace EltaTia.Core.Events;

/// <summary>
/// One fact of the game. Events hold all state mutation: the flows decide, an event's
/// <see cref="ApplyCore"/> changes the state.
/// </summary>
public abstract record GameEvent
{
	internal void Apply(GameState s)
	{
		ApplyCore(s);
		s.Version++;   // the continuous-effects cache key
	}

	internal abstract void ApplyCore(GameState s);

	/// <summary>The event as <paramref name="viewer"/> may see it: cards the viewer may not know are null.</summary>
	public virtual GameEvent RedactFor(PlayerId viewer) => this;
}
