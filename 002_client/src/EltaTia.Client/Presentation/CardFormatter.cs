using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Presentation;

/// <summary>A keyword with its reminder text.</summary>
public sealed record KeywordReminder(string Keyword, string Text);

/// <summary>The texts of a card as the detail view shows them.</summary>
public sealed record CardText(string Name, string TypeLine, string RulesText, string Flavor,
    IReadOnlyList<KeywordReminder> Reminders);

/// <summary>Card texts from card data: type lines, effect names and keyword reminders with their {param}s filled.</summary>
public static class CardFormatter
{
    private static readonly Regex Placeholder = new Regex(@"\{([A-Za-z0-9_]+)\}", RegexOptions.CultureInvariant);

    /// <summary>An effect key as a name: words split at capitals, dashes and underscores, the first capitalised.</summary>
    public static string EffectName(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        var words = Regex.Replace(key.Replace('-', ' ').Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ").Trim();
        return char.ToUpperInvariant(words[0]) + words.Substring(1);
    }

    public static CardText Describe(CardDefinition def, KeywordLibrary keywords)
    {
        var reminders = Reminders(def.Keywords, def.Text ?? "",
            def.Keywords.Distinct().ToDictionary(k => k, k => keywords?.Reminder(k) ?? "")).ToList();
        return new CardText(def.Name, TypeLine(def.Type.ToString(), def.Rank.ToString(), def.Attribute.ToString(), def.IsLeader),
            def.Text ?? "", def.Flavor, reminders);
    }

    /// <summary>A keyword's reminder as the library has it, parameters unfilled shown as X; empty for an unknown keyword.</summary>
    public static string Reminder(KeywordLibrary keywords, string keyword) =>
        Fill(keywords?.Reminder(keyword) ?? "", _ => null);

    public static string TypeLine(string type, string rank, string attribute, bool leader) =>
        (leader ? "Leader " : "") + type + " – " + attribute + " – " + rank;

    /// <summary>The reminders of the printed keywords, once each, leaving out those the rules text already spells out.</summary>
    public static IEnumerable<KeywordReminder> Reminders(IEnumerable<string> printed, string rulesText,
        IReadOnlyDictionary<string, string> reminderTexts)
    {
        foreach (var keyword in printed.Distinct())
        {
            if (!reminderTexts.TryGetValue(keyword, out var template) || string.IsNullOrEmpty(template)) continue;
            var text = Fill(template, _ => null);
            if (!string.IsNullOrEmpty(rulesText) && rulesText.Contains(text)) continue;
            yield return new KeywordReminder(keyword, text);
        }
    }

    /// <summary>A keyword definition's reminder with its parameters' defaults; null when it has none.</summary>
    public static string FillReminder(JObject definition) => FillReminder(definition, null);

    /// <summary>The reminder of a library entry, filled with a card's keyword values, else the defaults.</summary>
    public static string FillReminder(JObject entry, JObject task)
    {
        if (entry?["reminder"] is not JValue { Type: JTokenType.String } reminder) return null;
        return Fill((string)reminder, name => task?[name] as JValue ?? entry["params"]?[name]?["default"] as JValue);
    }

    private static string Fill(string template, Func<string, JValue> value) =>
        Placeholder.Replace(template, m => value(m.Groups[1].Value) is { Value: not null } v
            ? Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture) : "X");
}
