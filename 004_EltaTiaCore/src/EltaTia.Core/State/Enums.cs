/*
 * Names the zones, steps, end reasons, window kinds, target kinds, battle stages and stack entry
 * kinds that the events store in the game state.
 */
namespace EltaTia.Core
{
    public enum Zone { Deck, Hand, Elysium, Exile, EventSlot, SoulSlot, Armament, Ambush, RealmSlot }

    /// <summary>The step the game is in; LeaderSelection is the first.</summary>
    public enum Step { LeaderSelection, KeepSelection, Mulligan, SetupRecruit, EscalationChoice, Preparation, Combat, Emplacement }

    public enum EndReason { Conceded, LeaderCaptured, SimultaneousLeaderCapture, DeckedOut, Disconnected, Aborted }

    public enum WindowKind { Cascade, EventCast, AmbushSetOff, EffectActivated, AttackDeclared }

    public enum TargetKind { Soul, Realm }

    /// <summary>
    /// A declared attack puts its battle straight at Ready, while a battle started by an effect
    /// begins at Declared.
    /// </summary>
    public enum BattleStage { Declared, Ready, Fight, Capture, Aftermath }

    public enum StackEntryKind { Effect, Event, Ambush }
}
