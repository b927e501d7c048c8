namespace Cydano.FormulaEngine.Ast;

/// <summary>
/// Double-quoted string literal, e.g. the <c>"CA"</c> in
/// <c>if(minimum_wage_region == "CA", 16.12, 15.57)</c>.
/// </summary>
public sealed class TextNode : FormulaNode
{
    public TextNode(string value)
    {
        // Null throws, but an empty string is accepted, unlike the names in ReferenceNode and
        // ParameterNode.
        ArgumentNullException.ThrowIfNull(value);
        Value = value;
    }

    public string Value { get; }

    public override FormulaNodeKind Kind => FormulaNodeKind.Text;

    public override TResult Accept<TResult>(IFormulaNodeVisitor<TResult> visitor) =>
        visitor.VisitText(this);
}
