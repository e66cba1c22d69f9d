using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Effects;
using EltaTia.Core.Views;

namespace EltaTia.Client.Input;

/// A walk through the legal command tree, one pick at a time: the interaction offers
/// its candidates, the player narrows them, and the walk ends — with the
/// command the path names — once a single command is left.
///
/// The root's candidates are every legal command (a concession appended when
/// the list lacks one); a fork after a pick holds the commands that path opens on.
public sealed class Interaction
{
    /// Every command still reachable, each with its whole pick path, in the
    /// engine's order.
    private readonly List<(Command Command, IReadOnlyList<Pick> Picks)> _candidates;
    /// The interaction back at the root, whatever fork a cancel sits under.
    private readonly Interaction _root;

    /// The picks made so far, in the order they were made. Empty at the root.
    public IReadOnlyList<Pick> Path { get; }

    /// What the current step offers, in the engine's order, duplicates removed.
    public IReadOnlyList<Pick> Options { get; }

    /// The kind of step the current options make up.
    public InteractionStep Step { get; }

    /// The kind of the target being chosen; set only at a target step.
    public TargetSpecKind? TargetKind { get; }

    /// Whether cancel still means something — anywhere past the root.
    public bool CanCancel => Path.Count > 0;

    /// A step of the walk over the given candidates. `root` is the walk's root
    /// (null at the root itself) — where a cancel returns to.
    private Interaction(List<(Command Command, IReadOnlyList<Pick> Picks)> candidates,
        IReadOnlyList<Pick> path,
        Interaction? root)
    {
        // At the root the instance is its own root, so a cancel there returns the same step.
        _candidates = candidates;
        Path = path;
        _root = root ?? this;
        // Each option is the next pick of a candidate whose path is longer than the picks so far.
        // Options keep first-seen order, and value equality between picks drops repeats. A
        // candidate whose path is already used up adds nothing here.
        var options = new List<Pick>();
        foreach (var (_, picks) in candidates)
        {
            if (picks.Count > path.Count && !options.Contains(picks[path.Count]))
            {
                options.Add(picks[path.Count]);
            }
        }

        Options = options;
        Step = StepOf(options, path.Count == 0);
        if (Step == InteractionStep.Target)
        {
            // StepOf gives Target only when the first non-button option is a PickTarget, so First
            // always finds one.
            TargetKind = options.OfType<PickTarget>().First().Target.Kind;
        }
    }

    /// The root of the walk over the view's legal commands.
    public static Interaction Create(
        PlayerView view, IReadOnlyList<Command> legal, PlayerId player)
    {
        // A concession is appended only when the engine offered none, so the root menu always
        // holds exactly the engine's Concede or one added here.
        var menu = legal.Any(c => c is Concede)
            ? legal
            : legal.Concat(new Command[] { new Concede() }).ToList();
        return new Interaction(
            // Mulligan commands stay off the walk.
            menu
                .Where(c => c is not Mulligan)
                .Select(c => (c, PathOf(view, player, c)))
                .ToList(),
            new List<Pick>(),
            root: null);
    }

    /// Takes a pick: the walk moves into what it opens, or — if it opens
    /// nothing further — names the command it finishes. Throws if the pick is
    /// not selectable now.
    public PickOutcome Pick(Pick pick)
    {
        var options = Options;
        if (!options.Contains(pick))
        {
            throw new System.ArgumentException($"{pick} is not selectable now.", nameof(pick));
        }

        var path = Path.Concat(new[] { pick }).ToList();
        // Earlier picks were already matched when this step was built, so only the newest position
        // is compared.
        var narrowed = _candidates
            .Where(c => c.Picks.Count >= path.Count && c.Picks[path.Count - 1].Equals(pick))
            .ToList();
        var done = narrowed.Where(c => c.Picks.Count == path.Count).ToList();
        // Two commands with an identical pick path cannot be told apart by the walk, so this is
        // treated as an error.
        if (done.Count > 1)
        {
            throw new System.InvalidOperationException(
                "several commands share the path " + string.Join("/", path) + ".");
        }

        // A command whose path ends here wins, even when longer paths share it as a prefix.
        if (done.Count == 1)
        {
            return new PickOutcome(done[0].Command, null);
        }

        // A step whose single option is an action takes it at once; the walk
        // goes on from there.
        var next = new Interaction(narrowed, path, _root);
        // The single option is in the new step's Options, so this recursive Pick never throws. A
        // chain of lone actions is taken in one call.
        if (next.Options.Count == 1 && next.Options[0] is PickAction)
        {
            return next.Pick(next.Options[0]);
        }

        return new PickOutcome(null, next);
    }

    /// Quits the walk: back to the root, nothing committed.
    public Interaction Cancel() => _root;

    /// The step a fork offers from: options alone (buttons aside) are a choice;
    /// at the root, slots alone are a slot step and anything else is the menu;
    /// below it, bare buttons are the menu again, and otherwise the first
    /// non-button pick names the step.
    private static InteractionStep StepOf(List<Pick> options, bool atRoot)
    {
        // Despite its name, this list holds every pick that is not a PickButton.
        var buttons = options.Where(o => o is not PickButton).ToList();
        // Choice options outrank the root rule, so a pending choice shows as an Option step even
        // with no picks made.
        if (buttons.Count > 0 && buttons.All(o => o is PickOption))
        {
            return InteractionStep.Option;
        }
        if (atRoot)
        {
            return buttons.Count > 0 && buttons.All(o => o is PickSlot)
                ? InteractionStep.Slot
                : InteractionStep.Root;
        }
        if (buttons.Count == 0)
        {
            return InteractionStep.Root; // the menu again, answered with bare buttons
        }
        // With mixed kinds, the kind of the first non-button pick in engine order names the step.
        return buttons[0] switch
        {
            PickCard _ => InteractionStep.Card,
            PickAction _ => InteractionStep.Action,
            PickSlot _ => InteractionStep.Slot,
            PickTarget _ => InteractionStep.Target,
            _ => InteractionStep.Option
        };
    }

    /// The pick sequence a command is chosen by: the picks the walk makes —
    /// origin cards, actions, slots, targets, buttons, options.
    public static IReadOnlyList<Pick> PathOf(PlayerView view, PlayerId p, Command command)
    {
        var path = new List<Pick>();
        // A null target list adds nothing.
        void Targets(IReadOnlyList<TargetRef>? targets)
        {
            if (targets is not null)
            {
                foreach (var t in targets)
                {
                    path.Add(new PickTarget(t));
                }
            }
        }
        switch (command)
        {
            case ChooseLeader e:
                path.Add(new PickCard(e.Card));
                break;
            case MulliganPick e:
                path.Add(new PickCard(e.Card));
                break;
            case MulliganDone _:
                path.Add(new PickButton(ButtonKind.Done));
                break;
            case PassSetupRecruit _:
                path.Add(new PickButton(ButtonKind.SkipRecruit));
                break;
            case ChooseProactiveSlot e:
                path.Add(new PickSlot(p, e.Slot));
                break;
            case RecruitSoul e:
                path.Add(new PickCard(e.Card));
                path.Add(new PickAction(ActionKind.Recruit));
                path.Add(new PickSlot(p, e.Slot));
                break;
            case CastEvent e:
                path.Add(new PickCard(e.Card));
                path.Add(new PickAction(ActionKind.Cast));
                path.Add(new PickSlot(p, e.CasterSlot));
                Targets(e.Targets);
                break;
            case InvokeRealm e:
                path.Add(new PickCard(e.Card));
                path.Add(new PickAction(ActionKind.Invoke));
                path.Add(new PickSlot(p, e.RealmSlot));
                break;
            case EquipArmament e:
                path.Add(new PickCard(e.Card));
                path.Add(new PickAction(ActionKind.Equip));
                path.Add(new PickSlot(p, e.Slot));
                break;
            case LayAmbush e:
                path.Add(new PickCard(e.Card));
                path.Add(new PickAction(ActionKind.LayAmbush));
                path.Add(new PickSlot(p, e.Slot));
                break;
            case SetOffAmbush e:
                path.Add(new PickCard(e.Ambush));
                path.Add(new PickAction(ActionKind.SetOff));
                Targets(e.Targets);
                break;
            case DeclareAttack e:
            {
                // The attacker's card is looked up on player p's side. If that slot holds no soul,
                // the path starts at the Attack action.
                var soul = (view.Self.Player == p ? view.Self : view.Opponent)
                    .SoulSlots.FirstOrDefault(slot => slot.Slot == e.AttackerSlot)?.Soul;
                if (soul is not null)
                {
                    path.Add(new PickCard(soul.Id));
                }

                path.Add(new PickAction(ActionKind.Attack));
                // The attack's target kind picks one of the two shapes below.
                var kind = e.TargetKind == Core.TargetKind.Soul
                    ? TargetSpecKind.Soul
                    : TargetSpecKind.Realm;
                // An attack target always sits on p's opponent's side. Any target kind other than
                // Soul is treated as Realm.
                path.Add(new PickTarget(new TargetRef(kind, p.Opponent, e.TargetSlot)));
                break;
            }
            case ActivateEffect e:
                path.Add(new PickCard(e.Source));
                path.Add(new PickAction(ActionKind.Activate, e.EffectKey));
                Targets(e.Targets);
                break;
            case UseTrigger e:
                // A trigger has no origin card, so its path starts at the action, which is told
                // apart by index.
                path.Add(new PickAction(ActionKind.UseTrigger, null, e.Index));
                Targets(e.Targets);
                break;
            case MakeChoice e:
                path.Add(new PickOption(e.Option));
                break;
            case PassPriority _:
                path.Add(new PickButton(ButtonKind.Pass));
                break;
            case EndPhase _:
                path.Add(new PickButton(ButtonKind.EndPhase));
                break;
            case Concede _:
                path.Add(new PickButton(ButtonKind.Concede));
                break;
            default:
                // Create calls this for every non-Mulligan command, so a command type without a
                // case here makes Create throw.
                throw new System.ArgumentException($"no path for {command.GetType().Name}.", nameof(command));
        }

        return path;
    }
}

/// The kind of step an interaction offers from.
public enum InteractionStep
{
    Root,
    Option,
    Action,
    Slot,
    Card,
    Target,
}
