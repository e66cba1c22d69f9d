/*
 * Atk, Def and Hp held together as one value; + adds each pair, so Zero changes nothing.
 */
namespace EltaTia.Core.Data
{
    public readonly record struct StatLine(int Atk, int Def, int Hp)
    {
        public static readonly StatLine Zero = new StatLine(0, 0, 0);
        public static StatLine operator +(StatLine a, StatLine b) => new StatLine(a.Atk + b.Atk, a.Def + b.Def, a.Hp + b.Hp);
    }
}
