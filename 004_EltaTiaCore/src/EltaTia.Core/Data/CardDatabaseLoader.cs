/*
 * Reads any number of card JSON documents into one CardDatabase. It checks each card's fields,
 * type, rank, stats and labels, and hands keywords and effects to an EffectParser. One
 * DataErrorSink for errors and one for warnings are shared across all documents, and each message
 * is tagged with a DataContext naming the document, the card index and, once read, the card id.
 * Bad documents or cards are skipped so later ones are still checked. At the end any error makes
 * Load throw DataValidationException with every detail; otherwise the valid cards, the effect map
 * shared with the parser and the keyword library form the database.
 */
using System;
using System.Collections.Generic;
using EltaTia.Core.Determinism;
using EltaTia.Core.Effects;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// Loads card documents into a <see cref="CardDatabase"/>. Documents are read in order; errors
    /// from all of them are collected and thrown together.
    ///
    /// PATH SYNTAX (every message carries one): card = "cards[N]", stat = "cards[N].stats.atk",
    /// label = "cards[N].labels[M]"; a member name that is not a plain identifier uses bracket
    /// syntax ("['odd name']").
    /// </summary>
    public static class CardDatabaseLoader
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// Every stat must be a non-negative multiple of this step: 0 and 25 pass, while 12 and -5
        /// fail.
        /// </summary>
        public const int StatStep = 5;

        private static readonly HashSet<string> RootFields = new HashSet<string>
        {
            "schemaVersion", "cards"
        };
        /// <summary>
        /// Members a card may carry; any other name produces only a warning through WarnUnknown.
        /// </summary>
        private static readonly HashSet<string> CardFields = new HashSet<string>
        {
            "id", "name", "type", "rank", "attribute", "stats", "labels", "keywords", "effects",
            "designNotes", "flavor", "artRef", "text", "textBasis"
        };
        private static readonly HashSet<string> StatFields = new HashSet<string>
        {
            "atk", "def", "hp"
        };

        /// <summary>
        /// Single-document overload with an empty keyword library; the warnings and their details
        /// are discarded.
        /// </summary>
        public static CardDatabase Load(string json)
        {
            IReadOnlyList<string> warnings;
            IReadOnlyList<DataError> detailed;
            return Load(new[] { json }, KeywordLibrary.Empty, out warnings, out detailed);
        }

        public static CardDatabase Load(IEnumerable<string> jsonDocuments, out IReadOnlyList<string> warnings)
        {
            return Load(jsonDocuments, KeywordLibrary.Empty, out warnings);
        }

        public static CardDatabase Load(IEnumerable<string> jsonDocuments, KeywordLibrary keywords,
                                        out IReadOnlyList<string> warnings)
        {
            IReadOnlyList<DataError> detailed;
            return Load(jsonDocuments, keywords, out warnings, out detailed);
        }

        public static CardDatabase Load(IEnumerable<string> jsonDocuments, KeywordLibrary keywords,
                                        out IReadOnlyList<string> warnings,
                                        out IReadOnlyList<DataError> warningDetails)
        {
            if (jsonDocuments == null) throw new ArgumentNullException("jsonDocuments");
            if (keywords == null) throw new ArgumentNullException("keywords");
            var errors = new DataErrorSink();
            var warn = new DataErrorSink();
            var defs = new List<CardDefinition>();
            // Card ids seen across all documents, compared ordinally. The first card with a given
            // id is kept, and later ones are errors even when they sit in another document.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // One ordinal effect map is given to the parser and later to the database, so the
            // database receives whatever the parser put into it across all documents.
            var effects = new Dictionary<string, EffectDefinition>(StringComparer.Ordinal);
            var parser = new EffectParser(keywords, errors, effects);

            int document = 0;
            foreach (string json in jsonDocuments)
            {
                // The zero-based index is copied before the counter advances, so the first
                // document is reported as document 0.
                int documentIndex = document;
                document++;
                var rootCtx = DataContext.Root(DataDocumentKind.Cards, documentIndex, "cards document " + documentIndex);
                JObject root = JsonRead.ParseRoot(json, rootCtx, errors);
                // A document without a root object is skipped so the remaining documents are still
                // checked.
                if (root == null) continue;

                JsonRead.WarnUnknown(root, RootFields, rootCtx, warn);
                int? schema = JsonRead.ReadInt(root, "schemaVersion", rootCtx, errors, required: true);
                if (schema.HasValue && schema.Value != SchemaVersion)
                    errors.Add(rootCtx, string.Format("unsupported schemaVersion {0} (expected {1}).", schema.Value, SchemaVersion),
                               ".schemaVersion");

                JArray arr = JsonRead.ReadArray(root, "cards", rootCtx, errors, required: true);
                if (arr == null) continue;

                for (int i = 0; i < arr.Count; i++)
                {
                    // The child context adds " card[i]" to the message text and ".cards[i]" to the
                    // path, and it records i as the card index.
                    var ctx = rootCtx.Child(" card[" + i + "]", ".cards[" + i + "]").WithCardIndex(i);
                    JObject o = arr[i] as JObject;
                    if (o == null) { errors.Add(ctx, "must be an object."); continue; }

                    CardDefinition def = ReadCard(o, ctx, errors, warn, parser);
                    // ReadCard returns null when it added any error, so only fully valid cards
                    // reach the duplicate check.
                    if (def == null) continue;
                    if (!seen.Add(def.Id.Value))
                        errors.Add(ctx, "duplicate card id '" + def.Id + "'.", ".id");
                    else
                        defs.Add(def);
                }
            }

            // Warnings are returned only when loading succeeds; the exception carries just the
            // error details.
            if (errors.Count > 0) throw new DataValidationException(errors.Details);
            warnings = warn.Texts;
            warningDetails = warn.Details;
            return new CardDatabase(defs, effects, keywords);
        }

        /// <summary>Per-card errors are appended to errors, not thrown individually, so one bad
        /// card does not hide problems on the ones after it.</summary>
        private static CardDefinition ReadCard(JObject o, DataContext ctx,
                                               DataErrorSink errors, DataErrorSink warnings, EffectParser parser)
        {
            // Errors added after this count decide at the end whether the card is returned, so
            // each field below is still checked when an earlier one failed.
            int errBefore = errors.Count;
            JsonRead.WarnUnknown(o, CardFields, ctx, warnings);

            string id = JsonRead.ReadString(o, "id", ctx, errors, required: true);
            if (id != null)
            {
                // Once read, the id is added to the message text of every later error for this
                // card, while the empty second argument leaves the path part unchanged.
                ctx = ctx.Child(" '" + id + "'", "");
                if (id.Trim().Length == 0) errors.Add(ctx, "'id' must not be empty.", ".id");
            }

            string name = JsonRead.ReadString(o, "name", ctx, errors, required: true);

            // type starts as Soul only so that it is assigned. typeOk records whether the name
            // really parsed, and every rule below that depends on the type checks typeOk first.
            CardType type = CardType.Soul;
            string typeStr = JsonRead.ReadString(o, "type", ctx, errors, required: true);
            bool typeOk = typeStr != null && JsonRead.TryParseEnumName(typeStr, out type);
            if (typeStr != null && !typeOk) errors.Add(ctx, "unknown type '" + typeStr + "'.", ".type");

            int? rank = JsonRead.ReadInt(o, "rank", ctx, errors, required: true);
            if (rank.HasValue && (rank.Value < 0 || rank.Value > 3))
                errors.Add(ctx, string.Format("rank {0} is outside 0..3.", rank.Value), ".rank");

            string attrStr = JsonRead.ReadString(o, "attribute", ctx, errors, required: true);
            CardAttribute attribute = CardAttribute.Light;
            if (attrStr != null && !JsonRead.TryParseEnumName(attrStr, out attribute))
                errors.Add(ctx, "unknown attribute '" + attrStr + "'.", ".attribute");

            // Souls, Armaments and Realms carry stats; other types must not.
            bool statful = typeOk && (type == CardType.Soul || type == CardType.Armament || type == CardType.Realm);

            // A stats object on a type without stats is an error, yet it is still read so its own
            // field errors are reported too. The missing-stats error fires only when the member is
            // absent; a present value that is not an object is left to ReadObject.
            StatLine? stats = null;
            JObject so = JsonRead.ReadObject(o, "stats", ctx, errors, required: false);
            if (so != null)
            {
                if (typeOk && !statful)
                    errors.Add(ctx, type + " cards must not have stats.", ".stats");
                stats = ReadStats(so, ctx, errors, warnings);
            }
            else if (statful && o["stats"] == null)
            {
                errors.Add(ctx, type + " cards require stats.");
            }

            // Non-string label entries are reported with their index and skipped; the remaining
            // labels keep their authored order.
            var labels = new List<string>();
            JArray la = JsonRead.ReadArray(o, "labels", ctx, errors, required: false);
            if (la != null)
            {
                for (int i = 0; i < la.Count; i++)
                {
                    JToken t = la[i];
                    if (t.Type != JTokenType.String) { errors.Add(ctx, "labels must be strings.", ".labels[" + i + "]"); continue; }
                    labels.Add((string)t);
                }
            }
            // This check runs only when the type parsed, so an unknown type does not add a second
            // error here.
            if (labels.Contains(CardDefinition.LeaderLabel) && typeOk && type != CardType.Soul)
            {
                errors.Add(ctx, "only Souls may carry the '" + CardDefinition.LeaderLabel + "' label.", ".labels");
            }

            List<EffectDefinition> effects = null;
            List<string> keywords = null;
            // Effects and keywords are parsed only once the type and id are known; otherwise both
            // stay null and CardDefinition substitutes empty lists.
            if (typeOk && id != null)
                effects = parser.ParseCard(o, id, type, ctx, out keywords);

            // The raw text captured after this line writes both members compactly; with keywords
            // absent and an empty effects array it is "|[]".
            string designNotes = JsonRead.ReadString(o, "designNotes", ctx, errors, required: false);
            // Raw keywords and effects JSON, kept for the catalog content hash.
            string effectsSource = (o["keywords"] == null ? "" : o["keywords"].ToString(Newtonsoft.Json.Formatting.None))
                                   + "|" + (o["effects"] == null ? "" : o["effects"].ToString(Newtonsoft.Json.Formatting.None));
            string flavor = JsonRead.ReadString(o, "flavor", ctx, errors, required: false);
            string artRef = JsonRead.ReadString(o, "artRef", ctx, errors, required: false);
            string text = JsonRead.ReadString(o, "text", ctx, errors, required: false);
            string textBasis = JsonRead.ReadString(o, "textBasis", ctx, errors, required: false);
            // Any error added for this card makes it return null, including errors the effect
            // parser wrote to the same sink.
            if (errors.Count > errBefore) return null;

            return new CardDefinition(new CardId(id), name, type, rank.Value, attribute, stats, labels, flavor, artRef,
                                      effects, keywords, designNotes, effectsSource, text, textBasis);
        }

        private static StatLine? ReadStats(JObject o, DataContext ctx, DataErrorSink errors, DataErrorSink warnings)
        {
            // Sub gives the stat fields a "stats" context, matching paths such as
            // cards[N].stats.atk.
            DataContext ss = ctx.Sub("stats");
            JsonRead.WarnUnknown(o, StatFields, ss, warnings);
            // All three stats are read before any check, so each bad value gets its own error; if
            // any one is missing, the whole line is null.
            int? atk = ReadStat(o, "atk", ss, errors);
            int? def = ReadStat(o, "def", ss, errors);
            int? hp = ReadStat(o, "hp", ss, errors);
            if (!atk.HasValue || !def.HasValue || !hp.HasValue) return null;
            return new StatLine(atk.Value, def.Value, hp.Value);
        }

        private static int? ReadStat(JObject o, string name, DataContext ctx, DataErrorSink errors)
        {
            int? v = JsonRead.ReadInt(o, name, ctx, errors, required: true);
            // The negative test is needed because in C# -5 % 5 is 0, so the modulo test alone
            // would accept -5.
            if (v.HasValue && (v.Value < 0 || v.Value % StatStep != 0))
            {
                errors.Add(ctx, "'" + name + "' = " + v.Value + " must be >= 0 and a multiple of " + StatStep + ".",
                    DataPath.Prop(name));
                return null;
            }
            return v;
        }
    }
}
