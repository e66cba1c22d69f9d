/*
 * Runs its checks in a fixed order, collecting all findings into one list. Broken files are
 * reported first and skipped by every later step. The keyword library loads before the cards, and
 * the cards load only if it succeeded. Deck entries are checked against ids gathered from the
 * readable sets; then comes what the block catalog cannot read, and last the context's warning
 * rules. Load turns an engine DataValidationException into findings and a null result. Make maps a
 * path such as cards[2].name onto the card index and id, or the keyword definition, that it lies
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Validation
{
    /// <summary>
    /// Checks a snapshot the way the game will read it: broken files; everything the engine's loaders
    /// reject or warn about (card ids, types, stats, effects, keyword references, the keyword library and the
    /// decks), placed on the file and path it concerns; deck entries naming no card, and the deck rules; what
    /// the block catalog cannot read; and the context's warning rules.
    /// </summary>
    public static class Validator
    {
        public static ValidationResult Validate(WorkspaceSnapshot snapshot, ValidationContext context)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // A missing context gets the default one, whose only warning rule is StaleTextRule.
            context ??= new ValidationContext();
            var findings = new List<Finding>();

            // Each broken card set, keyword library or deck gets one error for the whole file, at
            // the empty path.
            foreach (SnapshotFile file in snapshot.CardSets.Append(snapshot.Keywords).Concat(snapshot.Decks).Where(f => f.IsBroken))
                findings.Add(Make(file, FindingSeverity.Error, "broken-file", file.LoadError, ""));

            // The engine's loaders: the library first, as the cards expand their keywords from it.
            KeywordLibrary keywords = snapshot.Keywords.IsBroken ? null
                : Load(() => KeywordLibrary.Load(Json(snapshot.Keywords)), _ => snapshot.Keywords, findings);
            // The engine's DocumentIndex counts positions in this list of readable sets, in
            // snapshot order.
            List<SnapshotFile> sets = snapshot.CardSets.Where(s => !s.IsBroken).ToList();
            // An index past the sets is put on the keyword library. For example, with two readable
            // sets, DocumentIndex 2 maps to the keywords file.
            SnapshotFile SetOf(DataError d) => d.DocumentIndex < sets.Count ? sets[d.DocumentIndex] : snapshot.Keywords;
            CardDatabase cards = null;
            // Without a library, the card loader never runs, and cards stays null, which later
            // skips the deck rules.
            if (keywords != null)
            {
                IReadOnlyList<DataError> warnings = null;
                // The loader may throw before it sets warnings, hence the null fallback below.
                cards = Load(() => CardDatabaseLoader.Load(sets.Select(Json).ToList(), keywords, out _, out warnings), SetOf, findings);
                foreach (DataError warning in warnings ?? Array.Empty<DataError>())
                    findings.Add(FromEngine(warning, SetOf(warning), FindingSeverity.Warning));
            }

            // Ids come straight from the readable sets' JSON, even when the card loader failed, so
            // unknown-card checks still run. Entries without an id are left out, and matching is
            // ordinal.
            var ids = new HashSet<string>(sets.SelectMany(s => (s.Root["cards"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(c => TextUtil.Str(c["id"])).Where(id => id != null), StringComparer.Ordinal);
            foreach (SnapshotFile deck in snapshot.Decks.Where(d => !d.IsBroken))
                CheckDeck(deck, ids, cards, findings);

            // Runs for every card position, objects or not, and passes the library root so keyword
            // references can be read.
            foreach (SnapshotFile set in sets)
                for (int i = 0; i < ((set.Root["cards"] as JArray)?.Count ?? 0); i++)
                    AddCatalogProblems(BlockReader.ReadCard(set.Root, i, snapshot.Keywords.Root), set, findings);
            // A broken library has no root, which makes the count 0.
            for (int i = 0; i < ((snapshot.Keywords.Root?["keywords"] as JArray)?.Count ?? 0); i++)
                AddCatalogProblems(BlockReader.ReadKeyword(snapshot.Keywords.Root, i), snapshot.Keywords, findings);

            // Warning rules run last, and their findings are added without the same-place check
            // that catalog problems get.
            foreach (IWarningRule rule in context.WarningRules)
                findings.AddRange(rule.Check(snapshot, context));
            return new ValidationResult(findings);
        }

        /// <summary>The result of a run that threw: one finding saying why.</summary>
        public static ValidationResult FailedRun(WorkspaceSnapshot snapshot, Exception exception) =>
            new ValidationResult(new[]
            {
                new Finding(FindingSeverity.Error, "validation-failed", "The validation failed: " + exception.Message, snapshot.Keywords.File, "")
            });

        /// <summary>
        /// A finding on <paramref name="file"/> at <paramref name="path"/>, with the card or keyword definition
        /// the path lies in read from the file.
        /// </summary>
        internal static Finding Make(SnapshotFile file, FindingSeverity severity, string code, string message, string path,
            string keywordName = null, string keywordPath = null, string cardId = null,
            string messageKey = null, params object[] messageArgs)
        {
            int cardIndex = -1;
            // A null path is read as the empty one, which yields no card or keyword.
            IReadOnlyList<JsonPathSegment> segments = JsonPath.Parse(path ?? "");
            // Needs at least a property and an index, as in cards[3].attack.
            if (file.Root != null && segments.Count > 1 && segments[1].IsIndex)
            {
                string item = JsonPath.Index(segments[0].PropertyName, segments[1].Index);
                if (file.File.Kind == FileKind.CardSet && segments[0].PropertyName == "cards")
                {
                    // For example, path cards[2].attack in a card set gives card index 2, and the
                    // id is read from cards[2].id unless the caller already gave one.
                    cardIndex = segments[1].Index;
                    cardId ??= TextUtil.Str(JsonPath.Resolve(file.Root, JsonPath.Property(item, "id")));
                }
                else if (file.File.Kind == FileKind.Keywords && segments[0].PropertyName == "keywords")
                {
                    // The keyword path defaults to the full path when the caller gave none. Deck
                    // files and other properties get no card index or keyword.
                    keywordName ??= TextUtil.Str(JsonPath.Resolve(file.Root, JsonPath.Property(item, "keyword")));
                    keywordPath ??= path;
                }
            }
            return new Finding(severity, code, message, file.File, path, cardIndex, cardId, keywordName, keywordPath,
                messageKey, messageArgs);
        }

        private static T Load<T>(Func<T> load, Func<DataError, SnapshotFile> fileOf, List<Finding> findings) where T : class
        {
            try
            {
                // Only DataValidationException is caught here; any other exception leaves
                // Validate.
                return load();
            }
            catch (DataValidationException e)
            {
                // Each engine detail is put on the file that fileOf picks, and null tells the
                // caller the load failed.
                findings.AddRange(e.Details.Select(d => FromEngine(d, fileOf(d), FindingSeverity.Error)));
                return null;
            }
        }

        private static Finding FromEngine(DataError error, SnapshotFile file, FindingSeverity severity) =>
            Make(file, severity, severity == FindingSeverity.Error ? "data-error" : "data-warning", error.Message, error.Path,
                error.KeywordName, error.KeywordPath);

        /// <summary>
        /// The deck loader's findings; entries naming no card of the workspace; and, when every entry names one,
        /// the engine's deck rules.
        /// </summary>
        private static void CheckDeck(SnapshotFile deck, HashSet<string> ids, CardDatabase cards, List<Finding> findings)
        {
            IReadOnlyList<DataError> warnings = null;
            // The deck's own file receives every loader finding.
            DeckList list = Load(() => DeckListLoader.Load(Json(deck), out _, out warnings), _ => deck, findings);
            foreach (DataError warning in warnings ?? Array.Empty<DataError>())
                findings.Add(FromEngine(warning, deck, FindingSeverity.Warning));

            bool allKnown = true;
            // A deck with no cards array is read as empty.
            JArray entries = deck.Root["cards"] as JArray ?? new JArray();
            for (int i = 0; i < entries.Count; i++)
            {
                string id = TextUtil.Str((entries[i] as JObject)?["id"]);
                // Entries without an id are skipped here.
                if (id == null || ids.Contains(id)) continue;
                allKnown = false;
                // Made on a deck, so no card index is set, but the unknown id is carried as the
                // card id.
                findings.Add(Make(deck, FindingSeverity.Error, "unknown-card", "unknown card '" + id + "'.",
                    JsonPath.Property(JsonPath.Index("cards", i), "id"), cardId: id));
            }
            // Deck rules run only when the deck and the cards both loaded and every entry names a
            // known card. Their problems are placed on the cards array as a whole.
            if (list != null && cards != null && allKnown)
                foreach (string problem in DeckValidator.Validate(list.Cards, cards, RulesConfig.Default))
                    findings.Add(Make(deck, FindingSeverity.Error, "deck-rule", problem, "cards"));
        }

        /// <summary>What the block catalog cannot read, where no other finding already names the place.</summary>
        private static void AddCatalogProblems(BlockRead read, SnapshotFile file, List<Finding> findings)
        {
            void Add(string code, string message, string path, string key, params object[] args)
            {
                // Skips any place in the same file that already has a finding from an earlier
                // step, engine errors included, so each place is reported once.
                if (!findings.Any(f => f.File == file.File && f.Path == path))
                    findings.Add(Make(file, FindingSeverity.Warning, code, message, path, messageKey: key, messageArgs: args));
            }

            foreach (BlockRead problem in BlockReader.Problems(read))
            {
                // Uses the reader's own problem text when there is one, else the fixed sentence.
                if (problem.Status == ReadStatus.Unknown)
                    Add("unknown-block", problem.Problem ?? "The block is not in the catalog.", problem.Path, "creator.be.unknown");
                foreach (string name in problem.UnknownFields)
                    Add("unknown-field", "unknown field '" + name + "'.", JsonPath.Property(problem.Path, name), "creator.be.unknownField", name);
                foreach (string name in problem.HiddenFields)
                    Add("hidden-field", "'" + name + "' has no effect here.", JsonPath.Property(problem.Path, name), "creator.be.hiddenField", name);
            }
        }

        /// <summary>
        /// Compact JSON text, which is what the engine loaders take.
        /// </summary>
        private static string Json(SnapshotFile file) => file.Root.ToString(Formatting.None);
    }

    /// <summary>A card whose rules text was accepted for other keywords or effects than it has now (a card without text has none to be stale).</summary>
    internal sealed class StaleTextRule : IWarningRule
    {
        public IEnumerable<Finding> Check(WorkspaceSnapshot snapshot, ValidationContext ctx)
        {
            foreach (SnapshotFile set in snapshot.CardSets.Where(s => !s.IsBroken))
            {
                JArray cards = set.Root["cards"] as JArray ?? new JArray();
                for (int i = 0; i < cards.Count; i++)
                {
                    // Skips non-object entries and cards whose text field is not a non-empty
                    // string. The generator is passed as a function, leaving it to Evaluate
                    // whether to generate text.
                    if (!(cards[i] is JObject card) || !(card[TextBasis.TextField] is JValue { Value: string { Length: > 0 } })
                        || TextBasis.Evaluate(card, () => RulesTextGenerator.Generate(card, snapshot.Keywords.Root)) != TextState.Stale)
                        continue;
                    // Placed on the card's text field, so Make fills in the card index and id.
                    yield return Validator.Make(set, FindingSeverity.Warning, "stale-text",
                        "The rules text was written for other keywords or effects.",
                        JsonPath.Property(JsonPath.Index("cards", i), TextBasis.TextField));
                }
            }
        }
    }
}
