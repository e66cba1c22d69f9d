namespace EltaTia.Creator.Text
{
    /// <summary>A resolved reference the renderer places somewhere in a phrase.</summary>
    internal sealed class Atom
    {
        public Atom(AtomRole role, string text, string verbPhrase, string relationOf = null)
        {
            Role = role;
            this.Text = text;
            VerbPhrase = verbPhrase;
            RelationOf = relationOf;
        }

        public AtomRole Role { get; }

        /// <summary>How the reference appears inline, e.g. "his spirit" or "has 5 or more Health".</summary>
        public string Text { get; }

        /// <summary>For nouns: the relational reading, e.g. "is his" or "bears Guardian".</summary>
        public string VerbPhrase { get; }

        /// <summary>For relations: the owner the "of" reading refers to.</summary>
        public string RelationOf { get; }
    }
}
