/*
 * Tracks what the current clause has mentioned and which counts it has named, so the renderer can
 * refer back to them. Var gives each count the next letter, and Finish turns every named count
 * into one trailing ", where X is …" clause, rendering each stored expression through the renderer
 * with this scope, then clears the names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Text
{
    /// <summary>
    /// What the current clause has established, for anything later to refer back to.
    /// </summary>
    internal sealed class Scope
    {
        /// <summary>
        /// Names for the first five variables; after that, names are "X" followed by the one-based
        /// position.
        /// </summary>
        private static readonly string[] Letters = { "X", "Y", "Z", "W", "V" };

        private readonly Renderer _renderer;
        private readonly List<string> _mentioned = new List<string>();
        private readonly List<(string Name, JToken Expr, TextContext Ctx)> _vars =
            new List<(string Name, JToken Expr, TextContext Ctx)>();

        public Scope(Renderer renderer)
        {
            _renderer = renderer;
        }

        public IReadOnlyList<string> Mentioned => _mentioned;

        public void Mention(string reference)
        {
            if (!_mentioned.Contains(reference)) { _mentioned.Add(reference); }
        }

        public bool OnlyMentioned(string reference)
        {
            // True only when exactly one reference has been mentioned and it is this one.
            return _mentioned.Count == 1 && _mentioned[0] == reference;
        }

        /// <summary>A count that recurs is named: a compound "where X is …" clause states it once.</summary>
        public string Var(JToken expr, TextContext ctx)
        {
            var name = _vars.Count < Letters.Length ? Letters[_vars.Count] : "X" + TextUtil.Number(_vars.Count + 1);
            _vars.Add((name, expr, ctx));
            return name;
        }

        public string Finish(string text)
        {
            if (_vars.Count == 0) { return text; }
            var definitions = new List<string>();
            for (int i = 0; i < _vars.Count; i++)
            {
                definitions.Add(_vars[i].Name + " is " + _renderer.Expr(_vars[i].Expr, _vars[i].Ctx, this));
            }
            // Clearing means the next clause starts naming from X again.
            _vars.Clear();
            var clause = ", where " + TextUtil.JoinList(definitions);
            // The clause goes before a final period, so "Draw X cards." becomes "Draw X cards,
            // where X is ….".
            return text.EndsWith(".", StringComparison.Ordinal) ? text.Substring(0, text.Length - 1) + clause + "." : text + clause;
        }
    }
}
