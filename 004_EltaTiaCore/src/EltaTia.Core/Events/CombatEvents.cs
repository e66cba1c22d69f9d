namespace EltaTia.Core.Events;

/// <summary>
/// A declared attack. The battle is Ready at once: the machine starts the fight only after the
/// declaration's window, the stack and the trigger queue are done.
/// </summary>
public sealed record AttackDeclared(PlayerId Player, InstanceId Attacker, SlotId AttackerSlot,
	TargetKind TargetKind, SlotId TargetSlot, InstanceId Target) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.Battle = new Battle(Attacker, Player, AttackerSlot, TargetKind, Player.Opponent, TargetSlot, Target,
			BattleStage.Ready);
		s.Instance(Attacker).AttacksDeclaredThisCombat++;
	}
}

/// <summary>A battle started by an effect between two souls; the effect queues the fight itself.</summary>
public sealed record BattleStarted(InstanceId Attacker, PlayerId AttackerPlayer, SlotId AttackerSlot,
	PlayerId TargetPlayer, SlotId TargetSlot, InstanceId Target, bool CountsAsAttack) : GameEvent
{
	internal override void ApplyCore(GameState s) =>
		s.Battle = new Battle(Attacker, AttackerPlayer, AttackerSlot, TargetKind.Soul, TargetPlayer, TargetSlot, Target,
			BattleStage.Declared, CountsAsAttack, viaEffect: true);
}

public sealed record BattleStageChanged(BattleStage Stage) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Battle = s.Battle.WithStage(Stage);
}

public sealed record AttackCancelled(InstanceId Attacker) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Battle = null;
}

public sealed record BattleEnded(InstanceId Attacker) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Battle = null;
}

public sealed record DamageDealt(InstanceId Target, int Amount, InstanceId? Source, bool IsAttack) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Instance(Target).Damage += Amount;
}

public sealed record Healed(InstanceId Target, int Amount) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Instance(Target).Damage -= Amount;
}
