/*
 * Immutable AST node for a binary operation. It holds an operator and two operand nodes, rejects
 * null operands at construction, and dispatches visitors to VisitBinary.
 */
namespace Cydano.FormulaEngine.Ast;

public sealed class BinaryNode : FormulaNode
{
    public BinaryNode(BinaryOperator op, FormulaNode left, FormulaNode right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        Operator = op;
        Left = left;
        Right = right;
    }

    public BinaryOperator Operator { get; }

    public FormulaNode Left { get; }

    public FormulaNode Right { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Binary;

    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor)
        => visitor.VisitBinary(this);
}
