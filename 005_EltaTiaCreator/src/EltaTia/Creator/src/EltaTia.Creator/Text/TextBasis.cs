using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Documents;

namespace EltaTia.Creator.Text
{
    /// <summary>
    /// Records whether a card's rules text still matches what it was made from.
    /// The card's textBasis field holds a hash of its keywords and effects:
    ///   - Missing: no field.
    ///   - Current: the hash matches, or the stored text equals the generated text.
    ///   - Stale:   the keywords or effects have changed since the text was set.
    ///
    /// The field sits on the card itself rather than beside it.
    /// </summary>
    public static class TextBasis
    {
        public const string Field = "textBasis";
        public const string TextField = "text";

        /// <summary>
        /// The hash of the card's keywords and effects, joined by "|".
        /// </summary>
        public static string Compute(JObject card)
        {
            if (card == null) throw new ArgumentNullException(nameof(card));
            return StoredFile.ComputeHash(card["keywords"]?.ToString(Newtonsoft.Json.Formatting.None) + "|" +
                                          card["effects"]?.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static TextState Evaluate(JObject card, string generatedText) =>
            Evaluate(card, () => generatedText);

        /// <summary>
        /// Missing and Current by hash do not need the text, so it is only
        /// generated when the hash does not match.
        /// </summary>
        internal static TextState Evaluate(JObject card, Func<string> generatedText)
        {
            if (card == null) throw new ArgumentNullException(nameof(card));
            if (!(card[Field] is JValue baseline) || baseline.Type != JTokenType.String) return TextState.Missing;
            if ((string)baseline == Compute(card)) return TextState.Current;

            // The hash has moved, but if the stored text is still what the
            // generator produces, the text is current.
            return Normalize(card[TextField] is JValue cached && cached.Type == JTokenType.String ? (string)cached : "") ==
                   Normalize(generatedText() ?? "")
                ? TextState.Current
                : TextState.Stale;
        }

        // CR LF and LF are treated as the same line break.
        private static string Normalize(string text) => text.Replace("\r\n", "\n");

        /// <summary>
        /// A card without a field gets one when its set is opened, written as
        /// an amendment to the baseline. A card that already has one is left alone.
        /// </summary>
        public static void EnsureOnOpen(Workspace workspace, FileRef set, int cardIndex)
        {
            var card = Card(workspace, set, cardIndex);
            if (card[Field] is JValue existing && existing.Type == JTokenType.String) return;
            workspace.AmendBaseline(set, CardPath(cardIndex), Field, new JValue(Compute(card)));
        }

        /// <summary>
        /// Accepting is one undoable change: the text and the hash are set
        /// together. Generation itself writes nothing.
        /// </summary>
        public static EditCommand AcceptGenerated(Workspace workspace, FileRef set, int cardIndex, string generated) =>
            TextCommand(workspace, set, cardIndex, generated, "Accept rules text");

        public static EditCommand SetText(Workspace workspace, FileRef set, int cardIndex, string text) =>
            TextCommand(workspace, set, cardIndex, text, "Edit rules text");

        private static EditCommand TextCommand(Workspace workspace, FileRef set, int cardIndex, string text, string label)
        {
            var card = Card(workspace, set, cardIndex);
            var path = CardPath(cardIndex);
            return Edits.Batch(label, new System.Collections.Generic.List<EditCommand>
            {
                Edits.SetProperty(set, path, TextField, string.IsNullOrEmpty(text) ? null : new JValue(text)),
                Edits.SetProperty(set, path, Field, new JValue(Compute(card))),
            });
        }

        private static string CardPath(int cardIndex) => JsonPath.Index("cards", cardIndex);

        private static JObject Card(Workspace workspace, FileRef set, int cardIndex)
        {
            if (workspace == null) throw new ArgumentNullException(nameof(workspace));
            if (set == null) throw new ArgumentNullException(nameof(set));
            var file = workspace.Get(set);
            if (file.IsBroken) throw new ArgumentException(set + " is broken.", nameof(set));
            if (!(file.Root?["cards"] is JArray array)) throw new ArgumentException(set + " has no cards list.", nameof(set));
            if (cardIndex < 0 || cardIndex >= array.Count) throw new ArgumentOutOfRangeException(nameof(cardIndex));
            return array[cardIndex] as JObject ?? throw new ArgumentException("cards[" + cardIndex + "] is not an object.", nameof(cardIndex));
        }
    }
}
