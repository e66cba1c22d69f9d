/*
 * Builds one English noun phrase from a list of atoms and renders it in whichever quantified form
 * the caller needs. The constructor sorts the atoms into a head noun, adjectives, ordered
 * post-modifiers, relative verb phrases and "if" clauses. PrependAdjective and AddIn can adjust
 * the result before rendering. Every renderer (Any, Indefinite, Counted, All, Bare, ForEach) joins
 * Core and Tail, choosing the plural "of" form whenever a determiner is set. The static helpers
 * make verb phrases agree in number and polarity; Tail uses them to pluralize relatives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Creator.Text
{
    /// <summary>
    /// One reference, collected from its atoms, then generated in the context where it
    /// appears — subject, object, possessive or quantifier.
    /// </summary>
    /// <remarks>
    /// <para>English will not serve these as phrases assembled piecewise, and the atoms do
    /// not carry the reference's number, grammatical weight or topical prominence. So one
    /// collected reference must generate, correctly, wherever it stands.</para>
    /// </remarks>
    internal sealed class NounPhrase
    {
        private readonly string _determiner;
        private readonly bool _other;
        private string _noun;
        private readonly List<string> _adjectives = new List<string>();
        /// <summary>
        /// Modifiers rendered after the noun, in order. When a relation supplied the head noun, its
        /// "of" entry sits at index 0, and AddIn relies on that position.
        /// </summary>
        private readonly List<(AtomRole, string)> _posts = new List<(AtomRole, string)>();
        private readonly List<string> _relatives = new List<string>();
        private readonly List<string> _clauses = new List<string>();
        /// <summary>
        /// True only when a Relation atom became the head noun; AddIn reads it to keep the "of"
        /// phrase first.
        /// </summary>
        private bool _hasRelation;

        public NounPhrase(IEnumerable<Atom> atoms, string defaultNoun, string determiner = null)
        {
            // A determiner given by the caller wins over any Determiner atom met below.
            _determiner = determiner;
            string firstNoun = null;
            var list = atoms.ToList();
            // A first pass finds the head noun up front, so Noun and Relation atoms in the main
            // loop are judged against it wherever they appear in the list.
            foreach (var atom in list.Where(a => a.Role == AtomRole.Noun))
            {
                firstNoun = firstNoun ?? atom.Text;
            }

            bool relationUsed = false;
            foreach (var atom in list)
            {
                switch (atom.Role)
                {
                    case AtomRole.Determiner:
                        // A second determiner cannot also be the quantifier, so it is kept as a
                        // restriction through its verb reading instead.
                        if (_determiner == null) { _determiner = atom.Text; }
                        else { _relatives.Add(atom.VerbPhrase); }
                        break;
                    case AtomRole.Noun:
                        // Nouns with a different text become "that …" restrictions. An atom whose
                        // text equals the head noun, including the head itself, adds nothing.
                        if (atom.Text != firstNoun) { _relatives.Add(atom.VerbPhrase); }
                        break;
                    case AtomRole.Adjective:
                        _adjectives.Add(atom.Text);
                        break;
                    case AtomRole.OtherSelf:
                        _other = true;
                        break;
                    case AtomRole.Relation:
                        // A relation becomes the head only once, and only when there is no noun or
                        // the noun is "Soul". For example, a relation with Text "owner" and
                        // RelationOf "~" makes the phrase read "owner of ~". Any further relation
                        // is kept as a restriction.
                        if (!relationUsed && (firstNoun == null || firstNoun == "Soul"))
                        {
                            relationUsed = true;
                            _hasRelation = true;
                            _noun = atom.Text;
                            // Inserted at the front so "of …" reads directly after the noun, ahead
                            // of posts added earlier in the loop.
                            _posts.Insert(0, (AtomRole.Of, atom.RelationOf));
                        }
                        else
                        {
                            _relatives.Add(atom.VerbPhrase);
                        }
                        break;
                    case AtomRole.Relative:
                        _relatives.Add(atom.VerbPhrase);
                        break;
                    case AtomRole.Clause:
                        _clauses.Add(atom.Text);
                        break;
                    default:
                        // Every other role, such as With, In, Of or OtherThan, keeps the order the
                        // atoms arrived in; Tail decides how each reads.
                        _posts.Add((atom.Role, atom.Text));
                        break;
                }
            }

            if (_noun == null)
            {
                // The relation's noun, when set, takes priority over the first Noun atom, which
                // takes priority over the caller's default.
                _noun = firstNoun ?? defaultNoun;
            }
        }

        /// <summary>The quantifier to use, possibly expanded from a context variable ("X soldiers").</summary>
        public string Determiner => _determiner;

        /// <summary>Put an adjective first, so "a Soul" and "Souls" both become "a Red Soul".</summary>
        public void PrependAdjective(string adjective)
        {
            // An adjective already present is not repeated; a new one goes before the collected
            // adjectives.
            if (!_adjectives.Contains(adjective)) { _adjectives.Insert(0, adjective); }
        }

        /// <summary>Append a location, so "Souls" and "all Souls" both become "Souls in your Grave".</summary>
        public void AddIn(string text)
        {
            if (!_posts.Contains((AtomRole.In, text)))
            {
                // An identical In entry is skipped. Otherwise it goes just after the relation's
                // "of" phrase, or first when there is no relation, giving "owner of ~ in your
                // Grave".
                _posts.Insert(_hasRelation ? 1 : 0, (AtomRole.In, text));
            }
        }

        // Plural and singular readings of the collected atoms

        private string Core(bool plural)
        {
            var parts = new List<string>();
            // The order is "other", then the adjectives, then the noun. Only the noun changes with
            // number.
            if (_other) { parts.Add("other"); }
            parts.AddRange(_adjectives);
            parts.Add(plural ? TextUtil.Plural(_noun) : _noun);
            return string.Join(" ", parts);
        }

        private string Tail(bool plural)
        {
            var parts = new List<string>();
            for (int i = 0; i < _posts.Count; i++)
            {
                var (role, text) = _posts[i];
                if (role == AtomRole.With)
                {
                    // Adjacent With entries share one "with": Guardian then Flying reads "with
                    // Guardian and Flying". A With entry after a different role starts a new
                    // "with".
                    if (i > 0 && _posts[i - 1].Item1 == AtomRole.With)
                    {
                        parts[parts.Count - 1] += " and " + text;
                    }
                    else
                    {
                        parts.Add("with " + text);
                    }
                }
                else if (role == AtomRole.Of)
                {
                    parts.Add("of " + text);
                }
                else if (role == AtomRole.In)
                {
                    parts.Add("in " + text);
                }
                else if (role == AtomRole.OtherThan)
                {
                    parts.Add("other than " + text);
                }
                else
                {
                    // Roles with no preposition of their own are emitted as their raw text.
                    parts.Add(text);
                }
            }
            if (_relatives.Count > 0)
            {
                // In plural readings each relative is converted, so "that has 5 or more Health"
                // becomes "that have 5 or more Health".
                parts.Add("that " + JoinVerbPhrases(plural
                    ? _relatives.Select(PluralVerbPhrase).ToList()
                    : _relatives));
            }
            if (_clauses.Count > 0)
            {
                parts.Add("if " + string.Join(" and ", _clauses));
            }
            // A leading space lets callers append the tail straight after Core; with no parts the
            // tail is empty.
            return parts.Count == 0 ? "" : " " + string.Join(" ", parts);
        }

        /// <summary>An object choice among any: "Any unit", "Any of two units".</summary>
        public string Any()
        {
            // With a determiner the choice is among a plural set ("Any of two units"); without one
            // it is singular.
            return _determiner != null
                ? "Any of " + _determiner + " " + Core(true) + Tail(true)
                : "Any " + Core(false) + Tail(false);
        }

        /// <summary>A random choice: "a random unit", "one of two random units".</summary>
        public string Indefinite()
        {
            if (_determiner != null)
            {
                return "one of " + _determiner + " " + Core(true) + Tail(true);
            }
            var core = Core(false);
            // The article is computed from the full core, adjectives included, so it matches the
            // word that actually follows it.
            return TextUtil.Article(core) + " " + core + Tail(false);
        }

        /// <summary>An exact number: "1 random unit", "2 random units", "1 of two units".</summary>
        public string Counted(string count, bool one)
        {
            return _determiner != null
                ? count + " of " + _determiner + " " + Core(true) + Tail(true)
                : count + " " + Core(!one) + Tail(!one);
        }

        /// <summary>Everything it matches: "All units…", "Two units…", "all two units".</summary>
        public string All(bool subject)
        {
            if (_determiner == null)
            {
                return (subject ? "All " : "all ") + Core(true) + Tail(true);
            }
            var tail = Core(true) + Tail(true);
            // As a subject the determiner itself opens the sentence ("Two units…"); elsewhere it
            // reads "all two units".
            return subject
                ? TextUtil.Capitalize(_determiner) + " " + tail
                : "all " + _determiner + " " + tail;
        }

        /// <summary>Bare: "units" (a quantity), "two units".</summary>
        public string Bare()
        {
            return (_determiner != null ? _determiner + " " : "") + Core(true) + Tail(true);
        }

        /// <summary>Enumerating a chosen set: "for each unit", "for each of two units".</summary>
        public string ForEach()
        {
            return _determiner != null
                ? "for each of " + _determiner + " " + Core(true) + Tail(true)
                : "for each " + Core(false) + Tail(false);
        }

        // Verb phrase agreement

        /// <summary>Join verb phrases, dropping a repeated "is" or "are": "is Red and Blue".</summary>
        public static string JoinVerbPhrases(IReadOnlyList<string> phrases)
        {
            var parts = new List<string>();
            for (int i = 0; i < phrases.Count; i++)
            {
                var phrase = phrases[i];
                // An "is" repeated from the previous phrase is dropped: "is Red", "is Blue" join
                // as "is Red and Blue". "is not" is kept so the negation survives. The check looks
                // at the previous phrase as given, so a run of three loses both later copies.
                if (i > 0 && phrase.StartsWith("is ", StringComparison.Ordinal)
                    && !phrase.StartsWith("is not ", StringComparison.Ordinal)
                    && phrases[i - 1].StartsWith("is ", StringComparison.Ordinal))
                {
                    phrase = phrase.Substring(3);
                }
                if (i > 0 && phrase.StartsWith("are ", StringComparison.Ordinal)
                    && !phrase.StartsWith("are not ", StringComparison.Ordinal)
                    && phrases[i - 1].StartsWith("are ", StringComparison.Ordinal))
                {
                    phrase = phrase.Substring(4);
                }
                parts.Add(phrase);
            }
            return TextUtil.JoinList(parts);
        }

        /// <summary>"has less Health than your Nexus" → "have less Health than your Nexus".</summary>
        public static string PluralVerbPhrase(string vp)
        {
            // Only negatives with an article need special handling. Substring(7) removes "is not "
            // and the remainder is treated as "is a …".
            bool negative = vp.StartsWith("is not a ", StringComparison.Ordinal)
                            || vp.StartsWith("is not an ", StringComparison.Ordinal);
            string positive = negative ? "is " + vp.Substring(7) : vp;

            if (positive.StartsWith("is a ", StringComparison.Ordinal)
                || positive.StartsWith("is an ", StringComparison.Ordinal))
            {
                // The text after the article is split at " of " so only the noun is pluralized:
                // "is an Event of his" becomes "are " plus the plural of "Event" plus " of his".
                var rest = positive.Substring(positive.IndexOf(' ', 3) + 1);
                int of = rest.IndexOf(" of ", StringComparison.Ordinal);
                var noun = of >= 0 ? rest.Substring(0, of) : rest;
                var tail = of >= 0 ? rest.Substring(of) : "";
                return (negative ? "are not " : "are ") + TextUtil.Plural(noun) + tail;
            }
            // The article forms have already returned, so a leftover "is not Red" simply becomes
            // "are not Red".
            if (vp.StartsWith("is ", StringComparison.Ordinal)) { return "are " + vp.Substring(3); }
            if (vp.StartsWith("has ", StringComparison.Ordinal)) { return "have " + vp.Substring(4); }
            if (vp.StartsWith("does ", StringComparison.Ordinal)) { return "do " + vp.Substring(5); }

            // an ordinary verb, e.g. "deals damage" → "deal damage"
            int space = vp.IndexOf(' ');
            var verb = space < 0 ? vp : vp.Substring(0, space);
            var afterVerb = space < 0 ? "" : vp.Substring(space);
            // Sibilant endings lose "es" ("pushes" becomes "push"); other verbs ending in "s" lose
            // one letter ("deals" becomes "deal"). A verb not ending in "s" is returned unchanged.
            if (verb.EndsWith("shes", StringComparison.Ordinal)
                || verb.EndsWith("ches", StringComparison.Ordinal)
                || verb.EndsWith("sses", StringComparison.Ordinal)
                || verb.EndsWith("xes", StringComparison.Ordinal))
            {
                return verb.Substring(0, verb.Length - 2) + afterVerb;
            }
            if (verb.EndsWith("s", StringComparison.Ordinal))
            {
                return verb.Substring(0, verb.Length - 1) + afterVerb;
            }
            return vp;
        }

        /// <summary>"is Red" → "is not Red"; "has 5 or more Health" → "does not have 5 or more Health".</summary>
        public static string NegateVerbPhrase(string vp)
        {
            if (vp.StartsWith("is not ", StringComparison.Ordinal)) { return "is " + vp.Substring(7); }
            if (vp.StartsWith("is ", StringComparison.Ordinal)) { return "is not " + vp.Substring(3); }
            if (vp.StartsWith("has no ", StringComparison.Ordinal)) { return "has " + vp.Substring(7); }
            if (vp.StartsWith("has ", StringComparison.Ordinal)) { return "does not have " + vp.Substring(4); }
            // Double negation cancels: "does not gain Life" becomes "gains Life" through
            // ThirdPerson.
            if (vp.StartsWith("does not ", StringComparison.Ordinal)) { return ThirdPerson(vp.Substring(9)); }

            int space = vp.IndexOf(' ');
            var verb = space < 0 ? vp : vp.Substring(0, space);
            var rest = space < 0 ? "" : vp.Substring(space);
            // Only the first word is converted to its base form. For example, "deals damage" gives
            // "deal", which reads "does not deal damage".
            var plural = PluralVerbPhrase(verb);
            return "does not " + plural + rest;
        }

        /// <summary>A bare verb phrase agreed with a singular subject: "gain Life" → "gains Life".</summary>
        public static string ThirdPerson(string phrase)
        {
            int space = phrase.IndexOf(' ');
            var verb = space < 0 ? phrase : phrase.Substring(0, space);
            var rest = space < 0 ? "" : phrase.Substring(space);
            // Irregular verbs are matched first, before the spelling rules below.
            if (verb == "have") { return "has" + rest; }
            if (verb == "be") { return "is" + rest; }
            if (verb == "do") { return "does" + rest; }
            // Sibilant endings take "es" ("push" becomes "pushes", "pass" becomes "passes"); every
            // other verb takes "s".
            if (verb.EndsWith("sh", StringComparison.Ordinal) || verb.EndsWith("ch", StringComparison.Ordinal)
                || verb.EndsWith("s", StringComparison.Ordinal) || verb.EndsWith("x", StringComparison.Ordinal))
            {
                return verb + "es" + rest;
            }
            return verb + "s" + rest;
        }
    }
}
