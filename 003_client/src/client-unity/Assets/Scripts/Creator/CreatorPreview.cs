/*
 * Turns a creator's JSON card into the data for the detail panel and the card face. Every field is
 * read defensively, so missing or mistyped values show as "?", 0 or empty instead of throwing.
 * Build asks Rules for the authored or suggested text, then passes that same text to Face so both
 * views agree. BuildKeyword previews a keyword definition and reuses the reminder filler to expand
 * its card text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.Board;
using EltaTia.Client.Unity.UI;
using EltaTia.Core.Data;
using EltaTia.Creator.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Unity.Creator
{
	/// <summary>Builds the creator's card and keyword previews, including the suggested rules text.</summary>
	internal static class CreatorPreview
	{
		public static CardDetailData Build(JObject card, JObject keywordLibrary, TextTable text)
		{
			string type = Str(card, "type") ?? "?";
			// Only an integer token counts as a rank; a string "3" or a float shows "?".
			string rank = (card["rank"] as JValue)?.Type == JTokenType.Integer ? card["rank"].ToString() : "?";
			string attribute = Str(card, "attribute") ?? "?";
			var data = new CardDetailData
			{
				Name = Str(card, "name") ?? "",
				TypeLine = CardFormatter.TypeLine(type, rank, attribute, BasicDataSection.HasLeader(card)),
				ArtRef = Str(card, "artRef"),
				Attribute = attribute == nameof(CardAttribute.Dark) ? CardAttribute.Dark : CardAttribute.Light,
				Flavor = Str(card, "flavor"),
			};
			if (card["stats"] is JObject stats)
			{
				// Stats stay in atk, def, hp order: {"atk":2,"hp":"x"} gives ["2","?","?"].
				// Without a stats object, Stats is left unset.
				data.Stats = new[] { "atk", "def", "hp" }
					.Select(k => stats[k] is JValue v && v.Type == JTokenType.Integer ? v.ToString() : "?").ToArray();
			}
			(data.RulesText, data.RulesTextIsSuggestion) = Rules(card, keywordLibrary);
			data.SuggestionMarker = text.Get("creator.suggestion");
			// Reminders are matched against the resolved rules text, so keywords in a generated
			// suggestion count as well.
			data.Reminders = CardFormatter.Reminders(PrintedKeywords(card), data.RulesText, ReminderTexts(keywordLibrary))
				.Select(k => $"{k.Keyword}: {k.Text}").ToList();
			data.Face = Face(card, data.RulesText, data.RulesTextIsSuggestion);
			data.OverflowHint = text.Get("creator.preview.textOverflow");
			return data;
		}

		public static CardFaceData Face(JObject card, string rules, bool rulesIsSuggestion = false)
		{
			// TryParse also accepts numeric strings such as "7", so IsDefined rejects undefined
			// values; an unknown or missing type yields a null face.
			if (!Enum.TryParse(Str(card, "type") ?? "", out CardType type) || !Enum.IsDefined(typeof(CardType), type))
				return null;
			var attribute = Str(card, "attribute") == nameof(CardAttribute.Dark) ? CardAttribute.Dark : CardAttribute.Light;
			StatLine? stats = null;
			// Stats are kept only for types with a stat tab; through Int, missing or non-integer
			// values become 0, unlike the "?" in Build.
			if (card["stats"] is JObject s && CardFaceData.HasStatTab(type))
				stats = new StatLine(Int(s, "atk"), Int(s, "def"), Int(s, "hp"));
			return new CardFaceData
			{
				Type = type,
				Attribute = attribute,
				Rank = (card["rank"] as JValue)?.Type == JTokenType.Integer ? card["rank"].ToString() : "?",
				Name = Str(card, "name") ?? "",
				TypeLine = CardFaceData.TypeLineOf(type, attribute, type == CardType.Soul && BasicDataSection.HasLeader(card)),
				Rules = rules ?? "",
				RulesIsSuggestion = rulesIsSuggestion,
				Flavor = Str(card, "flavor"),
				Leader = type == CardType.Soul && BasicDataSection.HasLeader(card),
				Stats = stats,
			};
		}

		private static int Int(JObject o, string key) =>
			o[key] is JValue v && v.Type == JTokenType.Integer ? (int)v : 0;

		public static (string rules, bool suggested) Rules(JObject card, JObject keywordLibrary)
		{
			string text = Str(card, "text") ?? "";
			// Any non-empty authored text wins, even whitespace, and is never flagged as a
			// suggestion.
			if (text.Length > 0) return (text, false);
			string suggestion = Suggestion(card, keywordLibrary);
			// The result is flagged as suggested only if the generator produced text; otherwise it
			// is ("", false).
			return (suggestion, suggestion.Length > 0);
		}

		/// <summary>The keyword-definition preview: name as title, the filled card text as body.</summary>
		public static CardDetailData BuildKeyword(JObject definition, TextTable text)
		{
			string name = Str(definition, "keyword") ?? "";
			string template = Str(definition, "cardText");
			string reminder = CardFormatter.FillReminder(definition) ?? "";
			return new CardDetailData
			{
				Name = name,
				TypeLine = text.Get("creator.kw.previewType"),
				HideArt = true,
				RulesText = string.IsNullOrEmpty(template) ? name : Filled(definition, template),
				Reminders = reminder.Length == 0 ? Array.Empty<string>() : new[] { $"{name}: {reminder}" },
			};
		}

		private static string Filled(JObject definition, string template)
		{
			var substitute = new JObject { ["reminder"] = template };
			substitute["params"] = definition["params"]?.DeepClone();
			return CardFormatter.FillReminder(substitute) ?? "";
		}

		private static string Suggestion(JObject card, JObject keywordLibrary)
		{
			// Any generator exception becomes an empty suggestion, so a half-edited card still
			// previews.
			try { return RulesTextGenerator.Generate(card, keywordLibrary) ?? ""; }
			catch (Exception) { return ""; }
		}

		private static IEnumerable<string> PrintedKeywords(JObject card)
		{
			if (!(card["keywords"] is JArray array)) yield break;
			foreach (JToken k in array)
			{
				// Entries may be plain strings or objects with a "keyword" name; anything else is
				// skipped.
				if (k is JValue value && value.Type == JTokenType.String) yield return (string)value;
				else if (k is JObject obj && Str(obj, "keyword") is { } name) yield return name;
			}
		}

		/// <summary>keyword → reminder template, from the keyword library section.</summary>
		private static IReadOnlyDictionary<string, string> ReminderTexts(JObject keywordLibrary)
		{
			var result = new Dictionary<string, string>(StringComparer.Ordinal);
			if (!(keywordLibrary?["keywords"] is JArray array)) return result;
			foreach (JObject entry in array.OfType<JObject>())
			{
				// The first entry for a keyword wins and later duplicates are ignored; a missing
				// reminder maps to "".
				if (Str(entry, "keyword") is not { } keyword || result.ContainsKey(keyword)) continue;
				result[keyword] = Str(entry, "reminder") ?? "";
			}
			return result;
		}

		private static string Str(JObject o, string property) =>
			o.Property(property, StringComparison.Ordinal)?.Value is JValue value && value.Type == JTokenType.String
				? (string)value : null;
	}
}
