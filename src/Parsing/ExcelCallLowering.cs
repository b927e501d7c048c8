using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;

namespace Cydano.FormulaEngine.Parsing;

/// <summary>
/// Turns an Excel call into the engine tree that <see cref="ExcelFormulaPrinter"/> prints back as
/// the same call, and refuses the Excel forms that have no such tree.
/// </summary>
internal static class ExcelCallLowering
{
    /// <summary>
    /// Lowers the call <paramref name="name"/> (upper-cased) with its parsed arguments;
    /// <paramref name="position"/> is where the name starts and where a refusal points.
    /// </summary>
    internal static FormulaNode Lower(string name, List<FormulaNode> arguments, int position)
    {
        switch (name)
        {
            case "AND":
            case "OR":
            {
                if (arguments.Count < 2)
                {
                    throw Refuse($"{name} needs at least two operands; write the single operand on its own", position);
                }

                // The chain nests to the left, ((a AND b) AND c), the shape the printer flattens
                // back into one call.
                var op = name == "AND" ? BinaryOperator.And : BinaryOperator.Or;
                var chain = arguments[0];
                for (var i = 1; i < arguments.Count; i++)
                {
                    chain = new BinaryNode(op, chain, arguments[i]);
                }

                return chain;
            }

            case "NOT":
                return arguments.Count == 1
                    ? new UnaryNode(UnaryOperator.Not, arguments[0])
                    : throw Refuse("NOT takes exactly one operand; write NOT(x)", position);

            case "CEILING":
                // Only significance 1 matches the engine's CEIL; any other step would round
                // differently.
                return arguments.Count == 2 && arguments[1] is NumberNode { Value: 1m }
                    ? new FunctionNode("CEIL", arguments[0])
                    : throw Refuse("CEILING is supported only with significance 1; write CEILING(x,1)", position);

            case "ROUNDUP":
                return arguments.Count == 2
                    ? new FunctionNode("ROUND", arguments[0], arguments[1], new TextNode(RoundingModes.AwayFromZero))
                    : throw Refuse("ROUNDUP takes a value and a number of digits; write ROUNDUP(x,d)", position);

            default:
                return new FunctionNode(name, arguments);
        }
    }

    /// <summary>True for the names whose Excel meaning <see cref="Lower"/> rewrites or refuses.</summary>
    internal static bool IsExcelOwned(string name) => name is "AND" or "OR" or "NOT" or "CEILING" or "ROUNDUP";

    private static FormulaParseException Refuse(string message, int position) =>
        new(message + " at position " + position + ".", position);
}
