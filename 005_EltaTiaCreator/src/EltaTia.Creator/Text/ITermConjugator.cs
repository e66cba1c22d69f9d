
/*
 * Defines a three-way text status and the internal roles a text atom can take.
 */
namespace EltaTia.Creator.Text
{
    public enum TextState { Missing, Current, Stale }

    internal enum AtomRole
    {
        Determiner, Noun, Adjective,
        With,       Of,       In,
        OtherSelf,  OtherThan,
        Relation,   Relative, Clause
    }

}
