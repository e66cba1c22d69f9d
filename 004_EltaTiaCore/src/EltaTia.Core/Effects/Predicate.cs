/*
 * Builds card conditions as a tree of pure data, and nothing here evaluates them. AndPred, OrPred
 * and NotPred combine other predicates. The classes holding an EffectRef point at a card named by
 * the effect. The classes without fields are fixed tests whose meaning comes only from their type.
 * RankPred and ComparePred hold Expr values and CountExpr holds a Predicate, so the two trees can
 * nest inside each other.
 */
using System.Collections.Generic;
using EltaTia.Core.Data;

namespace EltaTia.Core.Effects {
    public abstract class Predicate {}

    /// <summary>
    /// Items is stored as given, and neither an empty list nor null is rejected here.
    /// </summary>
    public sealed class AndPred : Predicate {
        public IReadOnlyList<Predicate> Items { get; }
        public AndPred(IReadOnlyList<Predicate> items) { Items = items; }
    }

    public sealed class OrPred : Predicate {
        public IReadOnlyList<Predicate> Items { get; }
        public OrPred(IReadOnlyList<Predicate> items) { Items = items; }
    }

    /// <summary>
    /// Holds a single child rather than a list, unlike AndPred and OrPred.
    /// </summary>
    public sealed class NotPred : Predicate {
        public Predicate Inner { get; }
        public NotPred(Predicate inner) { Inner = inner; }
    }

    public sealed class ControllerPred : Predicate {
        public PlayerRef Player { get; }
        public ControllerPred(PlayerRef player) { Player = player; }
    }

    public sealed class TypePred : Predicate {
        public CardType Type { get; }
        public TypePred(CardType type) { Type = type; }
    }

    /// <summary>
    /// Has no fields, so code that inspects predicates must tell it apart by its type, as with the
    /// other field-less classes here.
    /// </summary>
    public sealed class IsLeaderPred : Predicate {
        public IsLeaderPred() {}
    }

    public sealed class AttributePred : Predicate {
        public CardAttribute Attribute { get; }
        public AttributePred(CardAttribute attribute) { Attribute = attribute; }
    }

    public sealed class AttributeSameAsPred : Predicate {
        public EffectRef Ref { get; }
        public AttributeSameAsPred(EffectRef reference) { Ref = reference; }
    }

    public sealed class AttributeOppositeOfPred : Predicate {
        public EffectRef Ref { get; }
        public AttributeOppositeOfPred(EffectRef reference) { Ref = reference; }
    }

    /// <summary>
    /// Value is an Expr rather than an int, so the rank it is compared with can itself be computed,
    /// for example from a StatExpr or a CountExpr.
    /// </summary>
    public sealed class RankPred : Predicate {
        public CompareOp Op { get; }
        public Expr Value { get; }
        public RankPred(CompareOp op, Expr value) { Op = op; Value = value; }
    }

    public sealed class FrontLinePred : Predicate {
        public FrontLinePred() {}
    }

    /// <summary>
    /// Line is a plain int with no range check, so any value is accepted, including zero or a
    /// negative number.
    /// </summary>
    public sealed class LineAtLeastPred : Predicate {
        public int Line { get; }
        public LineAtLeastPred(int line) { Line = line; }
    }

    public sealed class ActivePred : Predicate {
        public ActivePred() {}
    }

    public sealed class CapturedPred : Predicate {
        public CapturedPred() {}
    }

    public sealed class UnderlingOfPred : Predicate {
        public EffectRef Ref { get; }
        public UnderlingOfPred(EffectRef reference) { Ref = reference; }
    }

    public sealed class DirectUnderlingOfPred : Predicate {
        public EffectRef Ref { get; }
        public DirectUnderlingOfPred(EffectRef reference) { Ref = reference; }
    }

    public sealed class SameDirectSuperiorAsPred : Predicate {
        public EffectRef Ref { get; }
        public SameDirectSuperiorAsPred(EffectRef reference) { Ref = reference; }
    }

    public sealed class SuperiorOfPred : Predicate {
        public EffectRef Ref { get; }
        public SuperiorOfPred(EffectRef reference) { Ref = reference; }
    }

    /// <summary>
    /// Holds only a reference, unlike NotPred, which wraps another predicate.
    /// </summary>
    public sealed class NotRefPred : Predicate {
        public EffectRef Ref { get; }
        public NotRefPred(EffectRef reference) { Ref = reference; }
    }

    public sealed class HasNoCapturedUnderlingsPred : Predicate {
        public HasNoCapturedUnderlingsPred() {}
    }

    public sealed class ValidAttackTargetPred : Predicate {
        public ValidAttackTargetPred() {}
    }

    /// <summary>
    /// Both sides are Expr nodes with the operator between them, so two computed values can be
    /// compared, such as a ConstExpr against a CountExpr.
    /// </summary>
    public sealed class ComparePred : Predicate {
        public Expr Left { get; }
        public CompareOp Op { get; }
        public Expr Right { get; }
        public ComparePred(Expr left, CompareOp op, Expr right) { Left = left; Op = op; Right = right; }
    }

    /// <summary>
    /// Pairs a reference with a nested predicate. Inner can be any Predicate, including another
    /// OnRefPred.
    /// </summary>
    public sealed class OnRefPred : Predicate {
        public EffectRef Ref { get; }
        public Predicate Inner { get; }
        public OnRefPred(EffectRef reference, Predicate inner) { Ref = reference; Inner = inner; }
    }

    public sealed class TopOfCascadeTargetsPred : Predicate {
        public EffectRef Ref { get; }
        public TopOfCascadeTargetsPred(EffectRef reference) { Ref = reference; }
    }
}
