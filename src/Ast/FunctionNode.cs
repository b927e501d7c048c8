/*
 * Immutable AST node for a function call, dispatched to VisitFunction. The name is stored
 * upper-cased with the invariant culture, so "sum" is kept as "SUM". The arguments are copied into
 * a new array, so later changes to the caller's list do not reach the node.
 */
namespace Cydano.FormulaEngine.Ast;

public sealed class FunctionNode : FormulaNode
{
    public FunctionNode(string name, params IReadOnlyList<FormulaNode> arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(arguments);
        var copy = new FormulaNode[arguments.Count];
        for (var i = 0; i < arguments.Count; i++)
        {
            // Null entries are rejected one at a time, and the error message names the index of
            // the first null argument.
            copy[i] = arguments[i] ?? throw new ArgumentException($"Argument {i} is null.", nameof(arguments));
        }

        Name = name.ToUpperInvariant();
        Arguments = copy;
    }

    public string Name { get; }

    public IReadOnlyList<FormulaNode> Arguments { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Function;

    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor)
        => visitor.VisitFunction(this);
}
