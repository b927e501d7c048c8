namespace Cydano.FormulaEngine.Ast;

/// <summary>
/// Named input resolved by the host at evaluation time.
/// </summary>
public sealed class ReferenceNode : FormulaNode
{
    public ReferenceNode(string name)
    {
        // Null, empty or whitespace-only names throw, so Name always contains a non-whitespace
        // character.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public string Name { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Reference;

    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor) =>
        visitor.VisitReference(this);
}
