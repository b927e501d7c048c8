/*
 * Validates single formulas and formula sets against one schema. It checks that each bad case
 * yields exactly one diagnostic with its code and path, and that a warning keeps a formula valid.
 * It also checks that set validation carries formula kinds between formulas, runs lints and
 * reports a cycle once.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Evaluation;
using Cydano.FormulaEngine.Parsing;
using Cydano.FormulaEngine.Validation;

namespace Cydano.FormulaEngine.Tests;

public class ValidationTests
{
    /// <summary>
    /// Diagnostic paths name the node: root, then .left or .right, .operand, or .args[i].
    /// </summary>
    private static readonly ValidationSchema Schema = new()
    {
        References = new Dictionary<string, ValueKind>
        {
            ["money"] = ValueKind.Money,
            ["days"] = ValueKind.Days,
            ["pct"] = ValueKind.Percent,
            ["label"] = ValueKind.Text,
            ["headcount"] = ValueKind.Count,
            ["plan_year"] = ValueKind.Year,
        },
        Functions = new HashSet<string> { "ROUND", "QTY", "POLICY", "RATE", "SLAB", "DAYS_BETWEEN" },
        Quantities = new HashSet<string> { "hours" },
        Policies = new Dictionary<string, ValueKind> { ["bonus"] = ValueKind.Money },
        Rates = new HashSet<string> { "hourly" },
        SlabTables = new Dictionary<string, SlabTableSignature> { ["tax"] = new(SlabMode.Marginal, SlabValueKind.Rate) },
        Dates = new HashSet<string> { "start", "end" },
    };

    /// <summary>
    /// Builds depth levels, one number under depth − 1 negations, so Nested(501) puts the number at
    /// level 501, 500 operands down.
    /// </summary>
    private static FormulaNode Nested(int depth)
    {
        FormulaNode node = new NumberNode(1m);
        for (var i = 1; i < depth; i++)
            node = new UnaryNode(UnaryOperator.Negate, node);
        return node;
    }

    /// <summary>
    /// Each row pairs a tree with the code and path of its single diagnostic; the depth case points
    /// at the number on level 501, the first level past what compiles.
    /// </summary>
    public static TheoryData<FormulaNode, string, string> Faults => new()
    {
        { FormulaParser.Parse("NOPE(1)"), "FE001", "root" },
        { FormulaParser.Parse("ROUND(money)"), "FE002", "root" },
        { new BinaryNode(BinaryOperator.Add, new ReferenceNode("money"), new ParameterNode("p", ValueKind.Money)), "FE003", "root.right" },
        { FormulaParser.Parse("money + unknown"), "FE004", "root.right" },
        { FormulaParser.Parse("QTY(\"nope\")"), "FE005", "root.args[0]" },
        { FormulaParser.Parse("POLICY(\"nope\")"), "FE006", "root.args[0]" },
        { FormulaParser.Parse("RATE(\"nope\")"), "FE007", "root.args[0]" },
        { FormulaParser.Parse("SLAB(\"nope\", money)"), "FE008", "root.args[0]" },
        { FormulaParser.Parse("DAYS_BETWEEN(\"start\", \"nope\")"), "FE009", "root.args[1]" },
        { FormulaParser.Parse("ROUND(money, label)"), "FE010", "root.args[1]" },
        { FormulaParser.Parse("pct * money"), "FE011", "root" },
        { Nested(501), "FE014", "root" + string.Concat(Enumerable.Repeat(".operand", 500)) },
        { FormulaParser.Parse("ROUND(MIN(money), 2)"), "FE015", "root.args[0]" },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void ValidateReportsEachFaultAtItsPath(FormulaNode formula, string code, string path)
    {
        var result = FormulaValidator.Validate(formula, Schema);

        Assert.False(result.IsValid);
        // Single also proves that the case raises nothing else.
        var diagnostic = Assert.Single(result.Diagnostics);
        Assert.Equal((code, path), (diagnostic.Code, diagnostic.Path));
    }

    [Fact]
    public void WarningLeavesTheFormulaValid()
    {
        // money + days draws the FE012 warning, yet IsValid stays true.
        var result = FormulaValidator.Validate(FormulaParser.Parse("money + days"), Schema);

        Assert.True(result.IsValid);
        Assert.Equal(("FE012", ValidationSeverity.Warning), (result.Diagnostics[0].Code, result.Diagnostics[0].Severity));
    }

    /// <summary>
    /// Count and Year mix with plain numbers without any diagnostic.
    /// </summary>
    [Theory]
    [InlineData("headcount * 2")]
    [InlineData("plan_year + 1 > 2026")]
    public void CountAndYearAreNumbers(string formula)
    {
        Assert.Empty(FormulaValidator.Validate(FormulaParser.Parse(formula), Schema).Diagnostics);
    }

    [Fact]
    public void ValidateSetFlowsFormulaKindsAndRunsLints()
    {
        // The lint writes the graph's evaluation order as its message, which means Graph is set
        // when the set has no cycle.
        var lint = new SemanticLint(context => context.Report(new ValidationDiagnostic(
            ValidationSeverity.Warning, "X01", string.Join(",", context.Graph!.EvaluationOrder))));

        var result = FormulaValidator.ValidateSet(new Dictionary<string, FormulaNode>
        {
            ["total"] = FormulaParser.Parse("share * money"),
            ["share"] = FormulaParser.Parse("pct"),
        }, Schema, [lint]);

        // share takes pct's kind, so total's share * money raises FE011 just as pct * money does;
        // formula diagnostics come before the lint's, which has no formula name.
        Assert.Equal(
            [("FE011", "total"), ("X01", null)],
            result.Diagnostics.Select(diagnostic => (diagnostic.Code, diagnostic.FormulaName)));
        Assert.Equal("share,total", result.Diagnostics[1].Message);
    }

    [Fact]
    public void ValidateSetReportsACycleOnceAndLintsSeeNoGraph()
    {
        // Starting at null lets the assert tell a lint that never ran from one that saw no graph.
        bool? sawGraph = null;
        var result = FormulaValidator.ValidateSet(new Dictionary<string, FormulaNode>
        {
            ["a"] = FormulaParser.Parse("b + 1"),
            ["b"] = FormulaParser.Parse("a"),
        }, Schema, [context => sawGraph = context.Graph is not null]);

        Assert.False(sawGraph);

        // The cycle gives a single FE013 with neither path nor formula name, not one per formula
        // in the loop.
        var cycle = Assert.Single(result.Diagnostics);
        Assert.Equal(("FE013", null, null), (cycle.Code, cycle.Path, cycle.FormulaName));
    }
}
