namespace Cydano.FormulaEngine.Ast;

/// <summary>Base type for immutable source-preserving AST nodes.</summary>
public abstract class FormulaNode
{
    /// <summary>
    /// The private protected constructor keeps node types to this assembly, so visitors can cover
    /// every kind.
    /// </summary>
    private protected FormulaNode()
    {
    }

    public abstract FormulaNodeKind Kind { get; }

    public abstract TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor);
}
