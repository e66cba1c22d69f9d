using System.Collections.Generic;
using EltaTia.Core.Data;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Effects;

/// <summary>One compiled action of a cost or resolve list.</summary>
public abstract record ActionSpec;

public sealed record DealDamageAction(Selector Target, Expr Amount, bool IsAttack) : ActionSpec;
public sealed record HealAction(Selector Target, Expr Amount) : ActionSpec;
public sealed record PayHpAction(EffectRef Who, Expr Amount) : ActionSpec;

public sealed record GainStatsAction(Selector Target, StatsSpec Stats, EffectDuration Duration) : ActionSpec;
public sealed record GrantKeywordAction(Selector Target, string Keyword, IReadOnlyList<EffectDefinition> Effects,
    EffectDuration Duration) : ActionSpec;
public sealed record GrantEffectAction(Selector Target, EffectDefinition Effect, EffectDuration Duration) : ActionSpec;
public sealed record AddRestrictionAction(Selector Target, RestrictionSpec Restriction, EffectDuration Duration) : ActionSpec;
/// <summary>A keyword granted to a soul spot: whatever soul stands there carries it.</summary>
public sealed record SpotEffectAction(string Spot, string Keyword, IReadOnlyList<EffectDefinition> Effects,
    EffectDuration Duration) : ActionSpec;

public sealed record DrawAction(PlayerRef Player, Expr Count) : ActionSpec;
public sealed record DiscardAction(PlayerRef Player, Expr Count, Predicate Filter) : ActionSpec;
public sealed record EnlistAction(Predicate Filter, Expr Count) : ActionSpec;
public sealed record LookAtTopAction(Expr Count, Expr ToHand) : ActionSpec;

public sealed record RetractAction(Selector Target) : ActionSpec;
public sealed record TeleportAction(Selector Target) : ActionSpec;
public sealed record ExileAction(Selector Target) : ActionSpec;
public sealed record CaptureAction(Selector Target) : ActionSpec;

/// <summary>Negates the triggering stack entry.</summary>
public sealed record NegateAction : ActionSpec;
public sealed record BattleAction(EffectRef Attacker, EffectRef Target, bool CountsAsAttack) : ActionSpec;
public sealed record IfAction(Predicate Condition, IReadOnlyList<ActionSpec> Then, IReadOnlyList<ActionSpec> Else) : ActionSpec;
/// <summary>A scripted action, run by the <see cref="ICustomAction"/> registered under <see cref="Key"/>.</summary>
public sealed record CustomAction(string Key, JObject Params) : ActionSpec;

/// <summary>A named action a host registers in <see cref="EffectRegistry"/>.</summary>
public interface ICustomAction
{
    string Key { get; }
    void Execute(CustomActionContext ctx, JObject p);
}

/// <summary>A declared target: what kind of thing, on whose side, and the filter it must pass.</summary>
public sealed record TargetSpec(string Name, TargetSpecKind Kind, TargetSide Side, bool AnyLine, Predicate Filter);

/// <summary>Stat changes; a missing expression counts as 0.</summary>
public sealed record StatsSpec(Expr Atk, Expr Def, Expr Hp);
public sealed record RestrictionSpec(bool CannotAttack, bool CannotRecruitUnderlings);
public sealed record GrantedKeywordSpec(string Keyword, IReadOnlyList<EffectDefinition> Effects);
public sealed record AttackRuleSpec(int? AttacksPerCombat, bool IgnoreTargetDef, bool CanAttackFromSecondLine);
public sealed record TauntSpec(Predicate Radius, Expr ExceptTauntRankAtLeast);
public sealed record ImmunitySpec(PlayerRef From, IReadOnlyList<ImmunityKind> Kinds, Expr MaxSourceRank);
public sealed record NegateSpec(Predicate Of);
