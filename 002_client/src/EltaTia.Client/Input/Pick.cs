using EltaTia.Core;
using EltaTia.Core.Effects;

namespace EltaTia.Client.Input;

/// <summary>One thing a player can pick on the way to a command; picks compare by value.</summary>
public abstract record Pick;

/// <summary>A card, in the hand, on the board or offered at the leader choice.</summary>
public sealed record PickCard(InstanceId Card) : Pick;

/// <summary>A slot of one side.</summary>
public sealed record PickSlot(PlayerId Player, SlotId Slot) : Pick;

/// <summary>A target of an effect or an attack.</summary>
public sealed record PickTarget(TargetRef Target) : Pick;

/// <summary>The option of a pending choice, by its index.</summary>
public sealed record PickOption(int Index) : Pick;

/// <summary>A button of the HUD.</summary>
public sealed record PickButton(ButtonKind Kind) : Pick;

/// <summary>What to do with the card picked before: an effect names its key, a trigger its index.</summary>
public sealed record PickAction(ActionKind Kind, string EffectKey = null, int Index = 0) : Pick;

/// <summary>The buttons a command can be given by.</summary>
public enum ButtonKind { Done, SkipRecruit, Pass, EndPhase, Concede }

/// <summary>The actions a picked card offers.</summary>
public enum ActionKind { Recruit, Cast, Invoke, Equip, LayAmbush, SetOff, Attack, Activate, UseTrigger }
