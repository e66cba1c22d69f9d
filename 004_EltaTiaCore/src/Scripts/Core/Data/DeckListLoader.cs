/*
 * Turns a deck JSON document into a DeckList. Every validation error is collected first, and then
 * one DataValidationException reports them all together. Unknown fields at the root and in each
 * card entry do not fail the load; they go to a separate warning sink that the fullest overload
 * returns through out parameters. Each card entry expands into `count` copies of its CardId, and
 * the two shorter overloads forward to the full one and discard what they do not return.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// デッキリストの読み込み（共通契約 v0.2 §11.6 Data/Decks）。不正は例外。
    /// </summary>
    public static class DeckListLoader
    {
        /// <summary>スキーマ版。破壊的変更時に +1（共通契約 §15.5）。</summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// These are the root keys accepted without a warning; "description" is accepted here but
        /// never read.
        /// </summary>
        private static readonly HashSet<string> RootFields = new HashSet<string>
            { "schemaVersion", "id", "name", "cards", "description" };
        private static readonly HashSet<string> EntryFields = new HashSet<string> { "id", "count" };

        public static DeckList Load(string json) => Load(json, out _, out _);

        public static DeckList Load(string json, out IReadOnlyList<string> warnings)
            => Load(json, out warnings, out _);

        public static DeckList Load(string json, out IReadOnlyList<string> warnings,
                                    out IReadOnlyList<DataError> warningDetails)
        {
            var errors = new DataErrorSink();
            var warned = new DataErrorSink();
            var ctx = DataContext.Root(DataDocumentKind.Deck, 0, "deck");

            JObject o = JsonRead.ParseRoot(json, ctx, errors);
            // Without a root object nothing else can be read, so this throws at once with the
            // parse errors only.
            if (o == null) throw new DataValidationException(errors.Details);
            JsonRead.WarnUnknown(o, RootFields, ctx, warned);

            // --- スキーマ版 ---
            var schema = JsonRead.ReadInt(o, "schemaVersion", ctx, errors, required: true);
            // A wrong version is recorded but reading continues, so field errors are reported
            // alongside it.
            if (schema.HasValue && schema.Value != SchemaVersion)
                errors.Add(ctx, $"unsupported schemaVersion {schema.Value} (expected {SchemaVersion}).",
                           ".schemaVersion");

            string id = JsonRead.ReadString(o, "id", ctx, errors, required: true);
            string name = JsonRead.ReadString(o, "name", ctx, errors, required: true);
            JArray cardsArr = JsonRead.ReadArray(o, "cards", ctx, errors, required: true);

            var cards = new List<CardId>();
            if (cardsArr != null)
            {
                for (int i = 0; i < cardsArr.Count; i++)
                {
                    var ec = ctx.Index("cards", i);
                    // A non-object entry is reported and skipped, and the loop still checks the
                    // entries after it.
                    if (!(cardsArr[i] is JObject entry))
                    {
                        errors.Add(ec, "must be an object.");
                        continue;
                    }
                    JsonRead.WarnUnknown(entry, EntryFields, ec, warned);
                    string cid = JsonRead.ReadString(entry, "id", ec, errors, required: true);
                    int? count = JsonRead.ReadInt(entry, "count", ec, errors, required: true);
                    // A count below 1 adds no cards in the loop below, but this error makes the
                    // call throw further down.
                    if (count.HasValue && count.Value < 1)
                        errors.Add(ec, "count must be >= 1.", ".count");
                    // For example, {"id":"x","count":3} adds three CardId("x"). Two entries with
                    // the same id both expand and are not merged.
                    if (cid != null && count.HasValue)
                        for (int k = 0; k < count.Value; k++) cards.Add(new CardId(cid));
                }
            }

            // The warning outputs are only assigned on success; a throw leaves the caller with the
            // exception alone.
            if (errors.Count > 0) throw new DataValidationException(errors.Details);
            warnings = warned.Texts;
            warningDetails = warned.Details;
            return new DeckList(id, name, cards);
        }
    }
}
