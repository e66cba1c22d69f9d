/*
 * Reads the keyword template document, checks its shape, and gathers every problem before throwing
 * one DataValidationException, so a single load reports all of them. A load that succeeds stores
 * each template by name, together with a hash of the document in which the cardText entries are
 * ignored and whitespace is normalized. Card data later expands a template through Instantiate.
 * Instantiate merges the caller's parameter values with the template's defaults, then replaces
 * "$name" strings in a fresh deep copy of the template's effects. Empty is a library with no
 * templates and a hash of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Effects
{
    /// <summary>
    /// keywords.json: keyword templates that are expanded into a card's own
    /// effects with their parameter values.
    /// </summary>
    public sealed class KeywordLibrary
    {
        /// <summary>
        /// Params maps each parameter name to its declared type and its default token; ParamOrder
        /// keeps the declaration order, so missing-parameter errors come out in a stable order.
        /// </summary>
        internal sealed class Template
        {
            public string Name;
            public int Index;
            public string Reminder;
            public JArray Effects;
            public List<string> ParamOrder = new List<string>();
            public Dictionary<string, KeyValuePair<string, JToken>> Params =
                new Dictionary<string, KeyValuePair<string, JToken>>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Checked only while loading; Instantiate does not compare supplied values against these
        /// types.
        /// </summary>
        internal static readonly HashSet<string> ParamTypes = new HashSet<string>
        {
            "expr", "predicate", "actions", "targets", "stats", "list",
        };

        public static KeywordLibrary Empty { get; private set; }

        readonly Dictionary<string, Template> _templates = new Dictionary<string, Template>(StringComparer.Ordinal);
        readonly List<string> _names = new List<string>();

        /// <summary>
        /// Dictionary.Add throws on a repeated name. Load reports duplicates as errors, and any
        /// error makes it throw before it reaches this constructor.
        /// </summary>
        KeywordLibrary(List<Template> templates, ulong contentHash)
        {
            foreach (Template t in templates)
            {
                _templates.Add(t.Name, t);
                _names.Add(t.Name);
            }
            ContentHash = contentHash;
        }

        static KeywordLibrary() { Empty = new KeywordLibrary(new List<Template>(), 0UL); }

        public IEnumerable<string> Names { get { return _names; } }
        public ulong ContentHash { get; private set; }

        public bool Contains(string keyword)
        {
            return keyword != null && _templates.ContainsKey(keyword);
        }

        /// <summary>
        /// Gives null both for an unknown keyword and for a template that has no reminder.
        /// </summary>
        public string Reminder(string keyword)
        {
            Template t;
            return _templates.TryGetValue(keyword, out t) ? t.Reminder : null;
        }

        internal bool TryGet(string keyword, out Template template)
        {
            // A null keyword is replaced before the lookup, because Dictionary.TryGetValue throws
            // on a null key.
            return _templates.TryGetValue(keyword ?? "", out template);
        }

        public static KeywordLibrary Load(string json)
        {
            var errors = new DataErrorSink();
            DataContext root = DataContext.Root(DataDocumentKind.Keywords, 0, "keywords");
            JObject doc = JsonRead.ParseRoot(json, root, errors);
            var templates = new List<Template>();
            if (doc != null)
            {
                int? schema = JsonRead.ReadInt(doc, "schemaVersion", root, errors, true);
                // A schemaVersion that is present but not 1 is reported, and checking goes on, so
                // more errors can still be collected.
                if (schema.HasValue && schema.Value != 1)
                    errors.Add(root, "unsupported schemaVersion " + schema.Value + " (expected 1).", ".schemaVersion");
                JArray keywords = JsonRead.ReadArray(doc, "keywords", root, errors, true);
                if (keywords != null)
                {
                    var names = new HashSet<string>(StringComparer.Ordinal);
                    for (int i = 0; i < keywords.Count; i++)
                    {
                        // Each entry gets its own context path, such as ".keywords[2]", so
                        // messages point at the entry at fault.
                        DataContext ctx = root.Child("[" + i + "]", ".keywords[" + i + "]");
                        JObject k = keywords[i] as JObject;
                        if (k == null) { errors.Add(ctx, "must be an object."); continue; }
                        var t = new Template();
                        t.Index = i;
                        t.Name = JsonRead.ReadString(k, "keyword", ctx, errors, true);
                        // HashSet.Add returns false when the name was already seen, so only the
                        // second and later copies are reported.
                        if (t.Name != null && !names.Add(t.Name))
                            errors.Add(ctx, "duplicate keyword '" + t.Name + "'.", ".keyword");
                        t.Reminder = JsonRead.ReadString(k, "reminder", ctx, errors, false);
                        t.Effects = JsonRead.ReadArray(k, "effects", ctx, errors, true);
                        JObject ps = JsonRead.ReadObject(k, "params", ctx, errors, false);
                        if (ps != null)
                        {
                            foreach (JProperty p in ps.Properties())
                            {
                                var spec = p.Value as JObject;
                                if (spec == null) { errors.Add(ctx.Dot("params").Dot(p.Name), "must be an object."); continue; }
                                string type = JsonRead.ReadString(spec, "type", ctx.Dot("params").Dot(p.Name), errors, true);
                                if (type != null && !ParamTypes.Contains(type))
                                    errors.Add(ctx.Dot("params").Dot(p.Name), "unknown parameter type '" + type + "'.", ".type");
                                t.ParamOrder.Add(p.Name);
                                // A spec with no "default" key stores a C# null, which makes the
                                // parameter required at instantiation. An explicit "default": null
                                // is a JSON null token, not a C# null, so it counts as a default.
                                t.Params[p.Name] = new KeyValuePair<string, JToken>(type, spec["default"]);
                            }
                        }
                        // Entries without a name or effects are left out of the library, but the
                        // loop goes on so later entries are still checked.
                        if (t.Name != null && t.Effects != null) templates.Add(t);
                    }
                }
            }
            // Throws only after the whole document has been scanned, carrying every collected
            // message.
            if (errors.Count > 0) throw new DataValidationException(errors.Details);
            var hash = new Fnv1a64();
            // Hashing the re-serialized text means that changes in whitespace or in cardText leave
            // ContentHash the same, while changes in property order still alter it.
            hash.Add(HashedText(json));
            return new KeywordLibrary(templates, hash.Value);
        }

        // The content hash leaves out the human card text ("cardText"), so
        // editing it does not change the content identity.
        static string HashedText(string json)
        {
            // Parses the document a second time into a separate tree, so removing cardText here
            // does not touch anything already loaded. Only objects directly inside the "keywords"
            // array lose their cardText.
            var doc = JToken.Parse(json);
            var keywords = doc["keywords"] as JArray;
            if (keywords != null)
                foreach (var k in keywords.OfType<JObject>())
                    k.Remove("cardText");
            return doc.ToString(Formatting.None);
        }

        /// <summary>
        /// Expands a keyword template: substitutes $param references with
        /// supplied or default values.
        /// </summary>
        internal JArray Instantiate(Template t, JObject values, DataContext ctx, DataErrorSink errors)
        {
            var supplied = new Dictionary<string, JToken>(StringComparer.Ordinal);
            if (values != null)
                foreach (JProperty p in values.Properties())
                {
                    // An unknown parameter name is reported and dropped, but expansion goes on, so
                    // one call can report several problems.
                    if (!t.Params.ContainsKey(p.Name))
                        errors.Add(ctx, "keyword '" + t.Name + "' has no parameter '" + p.Name + "'.");
                    else supplied[p.Name] = p.Value;
                }
            foreach (string name in t.ParamOrder)
            {
                if (supplied.ContainsKey(name)) continue;
                JToken def = t.Params[name].Value;
                // A missing parameter with no default is reported, and its "$name" strings stay
                // unreplaced in the returned array.
                if (def == null) errors.Add(ctx, "keyword '" + t.Name + "' requires parameter '" + name + "'.");
                else supplied[name] = def;
            }
            // Deep-cloned so the stored template is never changed and each card gets its own copy.
            // Example: effects [{"amount":"$n"}] with values {"n":3} come back as [{"amount":3}].
            var clone = (JArray)t.Effects.DeepClone();
            Substitute(clone, supplied);
            return clone;
        }

        static void Substitute(JContainer token, Dictionary<string, JToken> values)
        {
            // Takes a snapshot with ToList because Replace changes the tree during the loop.
            // Values inserted by a replacement are not in the snapshot, so a bound value that
            // itself holds "$x" is not expanded again.
            foreach (JValue v in token.DescendantsAndSelf().OfType<JValue>().ToList())
            {
                if (v.Type != JTokenType.String) continue;
                string s = (string)v;
                JToken bound;
                // Only a whole string value of the form "$" plus a bound name is replaced: "$n"
                // is, "deal $n" and a lone "$" are not, and neither are property names. Each use
                // gets its own clone of the bound value.
                if (s != null && s.Length >= 2 && s[0] == '$' && values.TryGetValue(s.Substring(1), out bound)
                    && v.Parent != null)
                    v.Replace(bound.DeepClone());
            }
        }
    }
}
