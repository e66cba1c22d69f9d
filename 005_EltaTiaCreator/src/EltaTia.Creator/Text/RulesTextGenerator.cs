using System;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Text
{
    /// <summary>
    /// Produces a card's rules text by reading its <em>structure</em> — the effect tree —
    /// rather than its authored <c>text</c> prose.
    /// </summary>
    /// <remarks>
    /// <para>The tree is what the game executes and what the integrity checks already
    /// traverse, so generating from it cannot diverge from what the card really does.</para>
    /// </remarks>
    public static class RulesTextGenerator
    {
        public const string UnknownMarker = "[?]";

        public static string Generate(JObject card, JObject keywordLibrary)
        {
            if (card == null) { throw new ArgumentNullException(nameof(card)); }
            // A new renderer is built for each call. Only the card is checked for null; the
            // keyword library is passed through as given.
            return new Renderer(keywordLibrary).Card(card);
        }
    }
}
