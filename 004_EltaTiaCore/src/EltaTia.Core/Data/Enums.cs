/*
 * Named option sets for card data, documents and game setup; members number 0, 1, … in declared
 * order, so each first member is the default.
 */
namespace EltaTia.Core.Data
{
    public enum CardType { Soul, Event, Realm, Armament, Ambush }

    public enum CardAttribute { Light, Dark }

    public enum DataDocumentKind { Cards, Deck, Keywords }

    public enum SetupVariant { ClassicChallenge, Section2_3 }

    public enum LineRule { OnePlusMaxOfUnderlings, OnePlusMinOfUnderlings }

    public enum EscalationRule { Overall, Variant }

    public enum EscalationSlotRule { OccupiedOnly, AnySlot }

    public enum StackBuildRule { BothPlayersPass, OnePassAfterResponse }
}
