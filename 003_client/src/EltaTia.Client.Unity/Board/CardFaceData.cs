using System;
using EltaTia.Core.Data;
using EltaTia.Core.Views;
using UnityEngine;
using System.Globalization;

namespace EltaTia.Client.Unity.Board;

/// <summary>Everything a card's face sprite is drawn from, kept so an unchanged face skips the
/// expensive re-render. <see cref="SameAs"/> is the value comparison that makes that cache safe.</summary>
public sealed class CardFaceData {
    public string Rank = "", Name = "", TypeLine = "", Rules = "";
    public CardType Type;
    public CardAttribute Attribute;
    /// <summary>True when <see cref="Rules"/> is a suggestion rather than authored text.</summary>
    public bool RulesIsSuggestion;
    public string Flavor;
    public bool Leader;
    public StatLine? Stats;
    public bool Hurt;
    public StatLine? BaseStats;
    public Texture2D Art;

    public bool SameAs(CardFaceData o) => o != null && Type == o.Type && Attribute == o.Attribute && Rank == o.Rank
        && Name == o.Name && TypeLine == o.TypeLine && Rules == o.Rules && RulesIsSuggestion == o.RulesIsSuggestion
        && Flavor == o.Flavor && Leader == o.Leader && Nullable.Equals(Stats, o.Stats) && Hurt == o.Hurt
        && Nullable.Equals(BaseStats, o.BaseStats) && Art == o.Art;

    /// <summary>The subtitle's type word, e.g. "Leader Equipment – Ethereal": an optional
    /// "Leader " prefix, the card type, then the attribute.</summary>
    public static string TypeLineOf(CardType type, CardAttribute attribute, bool leader)
        => (leader ? "Leader " : "") + type + " – " + (attribute == CardAttribute.Light ? "Ethereal" : "Nefarious");

    /// <summary>Whether the type shows a stat box; events and field markers don't.</summary>
    public static bool HasStatTab(CardType type) => type != CardType.Event && type != CardType.Ambush;

    /// <summary>A face's data off a card's definition and its visible state: the shown stats are
    /// the visible card's stats (else the definition's), and the Hp half follows the visible
    /// CurrentHp when there is one. <paramref name="art"/> is the caller's already-resolved
    /// portrait, or null.</summary>
    public static CardFaceData From(CardDefinition def, VisibleCard visible, Texture2D art = null) {
        StatLine? shown = null, basePair = null;
        bool hurt = false;
        if (def.Stats.HasValue && HasStatTab(def.Type)) {
            StatLine disp = visible?.Stats ?? def.Stats.Value;
            int hp = visible?.CurrentHp is int c ? c : disp.Hp;
            hurt = hp < disp.Hp;
            shown = new StatLine(disp.Atk, disp.Def, hp);
            basePair = def.Stats;
        }
        return new CardFaceData {
            Type = def.Type, Attribute = def.Attribute,
            Rank = def.Rank.ToString(CultureInfo.InvariantCulture), Name = def.Name ?? "",
            TypeLine = TypeLineOf(def.Type, def.Attribute, def.IsLeader),
            Rules = def.Text ?? "", Flavor = def.Flavor, Leader = def.IsLeader,
            Stats = shown, Hurt = hurt, BaseStats = basePair, Art = art,
        };
    }
}
