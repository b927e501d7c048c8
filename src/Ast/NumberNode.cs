/*
 * Immutable AST leaf for a numeric literal. The constructor passes the value through
 * DecimalCanonical.Normalize, so Value holds the result of that call rather than the raw input.
 */
using Cydano.FormulaEngine.Serialization;

namespace Cydano.FormulaEngine.Ast;

public sealed class NumberNode : FormulaNode
{
    public NumberNode(decimal value) => Value = DecimalCanonical.Normalize(value);

    public decimal Value { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Number;

    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor)
        => visitor.VisitNumber(this);
}
