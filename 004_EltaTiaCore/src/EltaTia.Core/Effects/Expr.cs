/*
 * Builds integer expressions as a tree of nodes. ConstExpr and StatExpr are leaves, CountExpr
 * wraps a Predicate, and the remaining nodes combine child expressions. The nodes only hold data,
 * and nothing here computes a value.
 */
using System.Collections.Generic;

namespace EltaTia.Core.Effects {
    public enum StatName { Atk, Def, Rank, Hp, MaxHp, CurrentHp }

    public abstract class Expr {}

    public sealed class ConstExpr : Expr {
        public int Value { get; }
        public ConstExpr(int value) { Value = value; }
    }

    public sealed class StatExpr : Expr {
        public StatName Stat { get; }
        public EffectRef Of { get; }
        public StatExpr(StatName stat, EffectRef of) { Stat = stat; Of = of; }
    }

    public sealed class CountExpr : Expr {
        public Predicate Filter { get; }
        public CountExpr(Predicate filter) { Filter = filter; }
    }

    public sealed class AddExpr : Expr {
        public IReadOnlyList<Expr> Items { get; }
        public AddExpr(IReadOnlyList<Expr> items) { Items = items; }
    }

    /// <summary>
    /// Only subtraction keeps a fixed left and right operand; AddExpr and MulExpr take a list of
    /// any length.
    /// </summary>
    public sealed class SubExpr : Expr {
        public Expr Left { get; }
        public Expr Right { get; }
        public SubExpr(Expr left, Expr right) { Left = left; Right = right; }
    }

    public sealed class MulExpr : Expr {
        public IReadOnlyList<Expr> Items { get; }
        public MulExpr(IReadOnlyList<Expr> items) { Items = items; }
    }
}
