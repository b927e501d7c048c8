/*
 * Checks canonical and Excel parsing for precedence, grouping, refusals and the zero-based
 * positions they report. Also checks that printing to Excel keeps the tree, so the printed text
 * parses back to the same hash.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Parsing;
using Cydano.FormulaEngine.Serialization;

namespace Cydano.FormulaEngine.Tests;

public class ParsingTests
{
    private static readonly ReferenceNode A = new("a"), B = new("b"), C = new("c");

    [Fact]
    public void CanonicalParseFollowsPrecedenceAndGrouping()
    {
        // NOT binds looser than =, so it takes the whole comparison.
        Assert.Equal(
            AstHash.Compute(new UnaryNode(UnaryOperator.Not, new BinaryNode(BinaryOperator.Equal, A, B))),
            AstHash.Compute(FormulaParser.Parse("NOT a = b")));
        // Subtraction groups to the left.
        Assert.Equal(
            AstHash.Compute(new BinaryNode(BinaryOperator.Subtract, new BinaryNode(BinaryOperator.Subtract, A, B), C)),
            AstHash.Compute(FormulaParser.Parse("a - b - c")));
    }

    /// <summary>
    /// Comparisons don't chain, so the second &lt; at 6 is refused; an unclosed text points at its
    /// opening quote.
    /// </summary>
    [Theory]
    [InlineData("a < b < c", 6)]
    [InlineData("a + #", 4)]
    [InlineData("1 + \"open", 4)]
    public void CanonicalParseRefusesAtPosition(string text, int position)
    {
        var error = Assert.Throws<FormulaParseException>(() => FormulaParser.Parse(text));
        Assert.Equal(position, error.Position);
        Assert.Contains($"position {position}", error.Message);
    }

    [Fact]
    public void BlankTextIsAnArgumentError() =>
        Assert.Throws<ArgumentException>(() => FormulaParser.Parse("   "));

    [Fact]
    public void ExcelParseTakesLeadingEqualsAndPercent() =>
        Assert.Equal(
            AstHash.Compute(new BinaryNode(BinaryOperator.Multiply, A, new FunctionNode("PCT", new NumberNode(50m)))),
            AstHash.Compute(ExcelFormulaParser.Parse("=a*50%")));

    /// <summary>
    /// Positions count the leading =. The long fraction has 29 digits, one more than the 28-digit
    /// one accepted below, and 79228162514264337593543950336 is one past decimal's maximum.
    /// </summary>
    [Theory]
    [InlineData("=a==b", 2)]
    [InlineData("=a!=b", 2)]
    [InlineData("=a^2", 2)]
    [InlineData("=A1:B2", 3)]
    [InlineData("=1e5", 2)]
    [InlineData("=a.b", 2)]
    [InlineData("=3.", 3)]
    [InlineData("=+a", 1)]
    [InlineData("=IF(a,b,)", 8)]
    [InlineData("=1+0.12345678901234567890123456789", 3)]
    [InlineData("=79228162514264337593543950336", 1)]
    [InlineData("=AND(a)", 1)]
    [InlineData("=1+NOT(a,b)", 3)]
    [InlineData("=CEILING(x,2)", 1)]
    public void ExcelParseRefusesAtPosition(string text, int position)
    {
        var error = Assert.Throws<FormulaParseException>(() => ExcelFormulaParser.Parse(text));
        Assert.Equal(position, error.Position);
        Assert.Contains($"position {position}", error.Message);
    }

    /// <summary>
    /// Leading and trailing zeros are dropped, and −0 prints as 0.
    /// </summary>
    [Theory]
    [InlineData("=007.50", "=7.5")]
    [InlineData("=-0", "=0")]
    [InlineData("=0.1234567890123456789012345678", "=0.1234567890123456789012345678")]
    public void ExcelTextPrintsBackCanonically(string text, string printed) =>
        Assert.Equal(printed, ExcelFormulaPrinter.Print(ExcelFormulaParser.Parse(text)));

    /// <summary>
    /// Parentheses appear where the tree needs them, a negation inside a product is wrapped, and
    /// PCT prints as a postfix %.
    /// </summary>
    [Theory]
    [InlineData("a - (b - c)", "=a-(b-c)")]
    [InlineData("(a = b) = c", "=(a=b)=c")]
    [InlineData("a * -b", "=a*(-b)")]
    [InlineData("PCT(1 + 2)", "=(1+2)%")]
    public void PrintKeepsTheTreeShape(string canonical, string excel)
    {
        var tree = FormulaParser.Parse(canonical);
        Assert.Equal(excel, ExcelFormulaPrinter.Print(tree));
        Assert.Equal(AstHash.Compute(tree), AstHash.Compute(ExcelFormulaParser.Parse(excel)));
    }

    [Fact]
    public void PrintedTreesReadBackAsTheSameTree()
    {
        var tree = FormulaParser.Parse(
            "IF((a AND b AND c) OR NOT d, CEIL(PCT(x)), ROUND(y, 2, \"AWAY_FROM_ZERO\") * -3) > z");

        var excel = ExcelFormulaPrinter.Print(tree);

        // The AND chain flattens into one call, CEIL prints as CEILING(x,1), and AWAY_FROM_ZERO
        // rounding prints as ROUNDUP.
        Assert.Equal("=IF(OR(AND(a,b,c),NOT(d)),CEILING(x%,1),ROUNDUP(y,2)*(-3))>z", excel);
        Assert.Equal(AstHash.Compute(tree), AstHash.Compute(ExcelFormulaParser.Parse(excel)));
    }

    [Fact]
    public void PrintRefusesWhatWouldNotReadBack()
    {
        // A function node named AND would read back as an operator chain rather than this node, so
        // it is refused and the path points at it.
        var and = Assert.Throws<FormulaPrintException>(() => ExcelFormulaPrinter.Print(
            new FunctionNode("MIN", new NumberNode(1m), new FunctionNode("AND", A, B))));
        Assert.Equal("root.args[1]", and.Path);

        // TryPrint reports failure with false and a null text instead of throwing.
        Assert.False(ExcelFormulaPrinter.TryPrint(new ParameterNode("p", ValueKind.Number), true, out var text));
        Assert.Null(text);
    }
}
