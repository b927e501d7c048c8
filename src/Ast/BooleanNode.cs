/*
 * Immutable AST leaf holding a boolean literal, which visitors receive through VisitBoolean.
 */
namespace Cydano.FormulaEngine.Ast;

public sealed class BooleanNode : FormulaNode
{
    public BooleanNode(bool value) => Value = value;

    public bool Value { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Boolean;

    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor)
        => visitor.VisitBoolean(this);
}
