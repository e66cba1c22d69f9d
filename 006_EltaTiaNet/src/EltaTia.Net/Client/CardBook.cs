using System.Collections.Generic;
using EltaTia.Core;
using EltaTia.Core.Views;

namespace EltaTia.Net.Client
{
    /// <summary>
    /// What one seat has learned about which card each instance is. A card once seen stays
    /// known, even after it turns face down again.
    /// </summary>
    public sealed class CardBook
    {
        private readonly Dictionary<InstanceId, CardId> _known = new Dictionary<InstanceId, CardId>();

        /// <summary>Records that an instance is a card; an unknown card id teaches nothing.</summary>
        public void Learn(InstanceId id, CardId card)
        {
            if (card.Value != null) _known[id] = card;
        }

        public void See(VisibleCard card)
        {
            if (card != null) Learn(card.Id, card.CardId);
        }

        /// <summary>The card an instance is, or null when this seat has never seen it.</summary>
        public CardId? CardIdOf(InstanceId id) => _known.TryGetValue(id, out CardId card) ? card : (CardId?)null;
    }
}
