namespace Cydano.FormulaEngine.Ast;

/// <summary>Unary operators (logical not, arithmetic negation).</summary>
public enum UnaryOperator
{
    Negate,
    Not,
}

/// <summary>Unary operation node, e.g. logical not or numeric negation.</summary>
public sealed class UnaryNode : FormulaNode
{
    public UnaryNode(UnaryOperator op, FormulaNode operand)
    {
        // Only the operand is checked. The operator value is stored as given.
        ArgumentNullException.ThrowIfNull(operand);

        Operator = op;
        Operand = operand;
    }

    public UnaryOperator Operator { get; }

    public FormulaNode Operand { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Unary;

    /// <summary>
    /// Dispatches to VisitUnary, so visitors receive the concrete node type without casting.
    /// </summary>
    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor) =>
        visitor.VisitUnary(this);
}
