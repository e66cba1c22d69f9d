using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Events;
using EltaTia.Net.Protocol;

namespace EltaTia.Server
{
    /// <summary>
    /// The numbers a seat has been told by the world. Engine identifiers are never sent raw;
    /// every card that crosses is given a public number instead.
    ///
    /// <see cref="MayKnow"/> is the only question the view asks before writing an id, and
    /// <see cref="End"/> forgets what is no longer visible.
    /// </summary>
    public sealed class IdMask : IIdWriter, IIdReader
    {
        private readonly Dictionary<InstanceId, int> _toPublic = new Dictionary<InstanceId, int>();
        private readonly Dictionary<int, InstanceId> _toEngine = new Dictionary<int, InstanceId>();
        private readonly HashSet<InstanceId> _mayKnow = new HashSet<InstanceId>();
        // The cards this view named during the current state.
        private readonly List<InstanceId> _written = new List<InstanceId>();
        private int _next = 1;

        /// <summary>Every number this client has been given, and the card each one names.</summary>
        internal readonly Dictionary<int, InstanceId> Issued = new Dictionary<int, InstanceId>();

        /// <summary>
        /// Starts a state: the cards that already have a number, the cards that are visible after
        /// it, and the cards an event of it named may be written. Everything else may not.
        /// </summary>
        public void Begin(IEnumerable<InstanceId> visibleAfter, IEnumerable<InstanceId> revealed)
        {
            _mayKnow.Clear();
            _written.Clear();
            _mayKnow.UnionWith(_toPublic.Keys);
            _mayKnow.UnionWith(visibleAfter);
            _mayKnow.UnionWith(revealed);
        }

        /// <summary>
        /// Ends a state: every card that is not visible afterwards forgets its number. This is
        /// what keeps the table from growing.
        /// </summary>
        public void End(IEnumerable<InstanceId> visibleAfter)
        {
            var keep = new HashSet<InstanceId>(visibleAfter);
            foreach (var id in _toPublic.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                _toEngine.Remove(_toPublic[id]);
                _toPublic.Remove(id);
            }
            _mayKnow.Clear();
            _mayKnow.UnionWith(_toPublic.Keys);
        }

        public bool MayKnow(InstanceId id) => _mayKnow.Contains(id);

        /// <summary>
        /// The number for a card, issuing one on first use. A card that cannot be named yet
        /// gets 0, which the client reads as "no card".
        /// </summary>
        public int Write(InstanceId id)
        {
            if (!_mayKnow.Contains(id)) return 0;
            if (!_toPublic.TryGetValue(id, out int wire))
            {
                wire = _next++;
                _toPublic[id] = wire;
                _toEngine[wire] = id;
                Issued[wire] = id;
            }
            _written.Add(id);
            return wire;
        }

        public InstanceId Read(int wire)
        {
            if (!_toEngine.TryGetValue(wire, out var id)) throw new UnknownCardException(wire);
            return id;
        }

        public int Count => _toPublic.Count;
    }

    /// <summary>The cards a list of events shows to one player.</summary>
    public static class Reveals
    {
        public static IEnumerable<InstanceId> In(IEnumerable<GameEvent> filtered, PlayerId viewer)
        {
            foreach (var e in filtered)
            {
                switch (e)
                {
                    case CardRevealed revealed:
                        yield return revealed.Card;
                        break;
                    case CardTakenFromDeck taken:
                        if (taken.Card.HasValue && (taken.Public || taken.Player == viewer)) yield return taken.Card.Value;
                        break;
                    case CardsLookedAt looked:
                        if (looked.Player == viewer && looked.Cards != null)
                            foreach (var id in looked.Cards) yield return id;
                        break;
                    case CardDrawn drawn:
                        if (drawn.Player == viewer && drawn.Card.HasValue) yield return drawn.Card.Value;
                        break;
                    case CardReturnedToDeck returned:
                        if (returned.Player == viewer && returned.Card.HasValue) yield return returned.Card.Value;
                        break;
                    case CardPutOnDeckBottom bottom:
                        if (bottom.Player == viewer && bottom.Card.HasValue) yield return bottom.Card.Value;
                        break;
                    case MulliganSubmitted mulligan:
                        if (mulligan.Player == viewer && mulligan.Cards != null)
                            foreach (var id in mulligan.Cards) yield return id;
                        break;
                    case MulliganCardPicked picked:
                        if (picked.Player == viewer && picked.Card.HasValue) yield return picked.Card.Value;
                        break;
                    case LeaderChoiceCommitted leader:
                        if (leader.Player == viewer && leader.Card.HasValue) yield return leader.Card.Value;
                        break;
                    case AmbushLaid ambush:
                        if (ambush.Player == viewer && ambush.Card.HasValue) yield return ambush.Card.Value;
                        break;
                }
            }
        }
    }

    /// <summary>Thrown when a client names a card it was never shown.</summary>
    public sealed class UnknownCardException : Exception
    {
        public UnknownCardException(int wire) : base($"card {wire} is not known to this seat.") { }
    }
}
