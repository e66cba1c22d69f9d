using EltaTia.Core.Data;

namespace EltaTia.Creator.Session
{
    /// <summary>
    /// The card list's quick filter: a free-text search and optional filters on Type, Rank, and Attribute
    /// </summary>
    public sealed class CardFilter
    {
        /// <summary>
        /// The search term. Null or empty means no search
        /// </summary>
        public string Search { get; set; }

        /// <summary>Null means the card type isn't filtered</summary>
        public CardType? Type { get; set; }

        public int? Rank { get; set; }

        public CardAttribute? Attribute { get; set; }
    }

    /// <summary>
    /// One row of the card list: the card at its source index in its set, together with the issue and dirty
    /// flags the list displays
    /// </summary>
    public sealed class CardListItem
    {
        public int Index { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int? Rank { get; set; }
        public string Attribute { get; set; }
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        public bool IsDirty { get; set; }
    }

    /// <summary>
    /// One row of the keyword list: the keyword at its source index in the keywords file, shown as its name,
    /// with whether it has issues and whether its file is dirty
    /// </summary>
    public sealed class KeywordListItem
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool HasErrors { get; set; }
        public bool IsDirty { get; set; }
    }
}
