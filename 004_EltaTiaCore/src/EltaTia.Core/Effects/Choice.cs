using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;

namespace EltaTia.Core.Effects
{
    /// <summary>One possible answer in a pending choice.</summary>
    public sealed class ChoiceOption
    {
        /// <summary>A card.</summary>
        public InstanceId? Card { get; }

        /// <summary>A slot on a field.</summary>
        public SlotId? Slot { get; }

        /// <summary>Owner of the slot for slot options.</summary>
        public PlayerId? Player { get; }

        /// <summary>A target.</summary>
        public TargetRef Target { get; }

        /// <summary>A number (e.g. a loop count).</summary>
        public int Number { get; }

        private ChoiceOption(InstanceId? card, SlotId? slot, TargetRef target, int number,
            PlayerId? player = null)
        {
            Card = card;
            Slot = slot;
            Target = target;
            Number = number;
            Player = player;
        }

        public static ChoiceOption ForCard(InstanceId card) => new ChoiceOption(card, null, null, 0);

        // slot + player: whose field the slot belongs to, from the option alone
        public static ChoiceOption ForSlot(SlotId slot, PlayerId player) => new ChoiceOption(null, slot, null, 0, player);

        public static ChoiceOption ForTarget(TargetRef target) => new ChoiceOption(null, null, target, 0);

        public static ChoiceOption ForNumber(int number, InstanceId? card = null) =>
            new ChoiceOption(card, null, null, number);

        internal void Hash(Fnv1a64 h)
        {
            HashIds.Add(h, Card);
            h.Add(Slot?.Value);
            h.Add(Player?.Index ?? -1);
            HashIds.Add(h, Target);
            h.Add(Number);
        }

        public override string ToString() =>
            Card != null ? $"card {Card}" :
            Slot != null ? $"slot {Player}.{Slot}" :
            Target != null ? $"target {Target}" : $"#{Number}";
    }

    /// <summary>
    /// A decision the game state is waiting on: who decides, the possible answers, whether it is hidden
    /// and what it is for.
    /// </summary>
    public sealed class Choice
    {
        public ChoiceKind Kind { get; }
        public PlayerId Player { get; }
        public IReadOnlyList<ChoiceOption> Options { get; }
        public bool Hidden { get; }
        public string Purpose { get; }

        public Choice(ChoiceKind kind, PlayerId player, IReadOnlyList<ChoiceOption> options, bool hidden,
            string purpose)
        {
            Kind = kind;
            Player = player;
            Options = options;
            Hidden = hidden;
            Purpose = purpose;
        }

        internal void Hash(Fnv1a64 h)
        {
            h.Add((int)Kind);
            h.Add(Player.Index);
            h.Add(Hidden);
            h.Add(Purpose);
            h.Add(Options.Count);
            foreach (var o in Options)
                o.Hash(h);
        }

        public override string ToString() =>
            $"{Kind}/{Purpose} by {Player}: {string.Join(", ", Options.Select(o => o.ToString()))}";
    }
}
