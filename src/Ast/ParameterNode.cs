namespace Cydano.FormulaEngine.Ast;

/// <summary>
/// Unbound formula input that callers supply per evaluation. This node
/// carries the parameter's declared type and an optional literal default.
/// </summary>
public sealed class ParameterNode : FormulaNode
{
    public ParameterNode(string name, ValueKind type, FormulaNode? defaultValue = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Defaults must be Number, Boolean or Text literals. Reference, parameter, operator and
        // function nodes are rejected, so a default is a fixed value, never an expression.
        if (defaultValue is not null
            && defaultValue is not NumberNode
            && defaultValue is not BooleanNode
            && defaultValue is not TextNode)
        {
            throw new ArgumentException(
                $"Parameter default must be a literal node, got {defaultValue.Kind}.",
                nameof(defaultValue));
        }

        Name = name;
        Type = type;
        DefaultValue = defaultValue;
    }

    public string Name { get; }

    public ValueKind Type { get; }

    /// <summary>
    /// Null when no default was supplied.
    /// </summary>
    public FormulaNode? DefaultValue { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Parameter;

    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor) =>
        visitor.VisitParameter(this);
}
