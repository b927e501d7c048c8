namespace Cydano.FormulaEngine.Ast;

/// <summary>
/// Visitor contract for walking an AST. Lets the host run validation, code
/// generation, or trace instrumentation without each engine reimplementing
/// the tree walk.
/// </summary>
public interface IFormulaNodeVisitor<out TResult>
{
    /// <summary>
    /// Each node's Accept calls exactly one of these, so adding a node kind means adding a method
    /// here, which breaks every existing visitor.
    /// </summary>
    TResult VisitNumber(NumberNode node);

    TResult VisitBoolean(BooleanNode node);

    TResult VisitText(TextNode node);

    TResult VisitReference(ReferenceNode node);

    TResult VisitParameter(ParameterNode node);

    TResult VisitUnary(UnaryNode node);

    TResult VisitBinary(BinaryNode node);

    TResult VisitFunction(FunctionNode node);
}
