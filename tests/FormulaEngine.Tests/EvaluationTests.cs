/*
 * Runs canonical formulas through parse, compile and evaluate against one shared context. It
 * checks each function's result, the errors that evaluation and compilation raise, the nesting
 * limit, and what the trace records at each verbosity.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Evaluation;
using Cydano.FormulaEngine.Parsing;

namespace Cydano.FormulaEngine.Tests;

public class EvaluationTests
{
    /// <summary>
    /// ExportTests reuses this context. The default resolver answers only WAGE with key known; for
    /// anything else it returns default, which evaluation reports as returning no value.
    /// </summary>
    internal static EvaluationContext Context(ExternalValueResolver? resolver = null) => new()
    {
        Values = new Dictionary<string, FormulaValue>
        {
            ["a"] = FormulaValue.Of(10m),
            ["price"] = FormulaValue.Of(12.345m),
            ["qty"] = FormulaValue.Of(3m),
            ["zero"] = FormulaValue.Of(0m),
        },
        Quantities = new Dictionary<string, decimal> { ["hours"] = 8m },
        Policies = new Dictionary<string, PolicyValue>
        {
            ["bonus"] = new(FormulaValue.Of(200m, ValueKind.Money), "COMPANY", "v2"),
        },
        Rates = new Dictionary<string, decimal> { ["hourly"] = 25m },
        SlabTables = new Dictionary<string, SlabTable>
        {
            ["flat"] = new("flat", SlabMode.Lookup, SlabValueKind.Amount,
                [new SlabBand(0m, 100m, 5m), new SlabBand(100m, null, 9m)]),
            ["gappy"] = new("gappy", SlabMode.Lookup, SlabValueKind.Rate,
                [new SlabBand(0m, 100m, 0.1m), new SlabBand(200m, null, 0.2m)]),
            ["tax"] = new("tax", SlabMode.Marginal, SlabValueKind.Rate,
                [new SlabBand(0m, 1000m, 0m), new SlabBand(1000m, null, 0.1m)]),
            ["capped"] = new("capped", SlabMode.Marginal, SlabValueKind.Rate, [new SlabBand(0m, 100m, 0.1m)]),
        },
        Dates = new Dictionary<string, DateOnly> { ["start"] = new(2026, 11, 1), ["end"] = new(2026, 11, 15) },
        ExternalResolver = resolver ?? ((category, key) =>
            category == "WAGE" && key == "known" ? FormulaValue.Of(16.12m, ValueKind.Money) : default),
    };

    private static FormulaValue Evaluate(string formula, EvaluationContext? context = null) =>
        FormulaCompiler.Compile(FormulaParser.Parse(formula)).Evaluate(context ?? Context()).Value;

    /// <summary>
    /// 12.345 × 3 = 37.035, rounded to two places.
    /// </summary>
    [Fact]
    public void CanonicalFormulaParsesCompilesAndEvaluates() =>
        Assert.Equal(37.04m, Evaluate("ROUND(price * qty, 2)").AsDecimal());

    /// <summary>
    /// Worked cases: flat bands include their lower bound and exclude their upper one, so 100 lands
    /// in the second band and gives 9. A Rate band multiplies, so gappy at 50 is 0.1 × 50 = 5.
    /// Marginal tax on 1500 is 0.1 × 500 = 50. The dates are 14 days apart, or 15 counting both
    /// ends.
    /// </summary>
    [Theory]
    [InlineData("ROUND(-2.341, 2, \"AWAY_FROM_ZERO\")", "-2.35")]
    [InlineData("CEIL(2.1)", "3")]
    [InlineData("FLOOR(-2.1)", "-3")]
    [InlineData("MIN(3, a, 5)", "3")]
    [InlineData("MAX(3, a, 5)", "10")]
    [InlineData("IF(a > 5, 1, 2)", "1")]
    [InlineData("PCT(15)", "0.15")]
    [InlineData("PRORATE(300, 10, 30)", "100")]
    [InlineData("QTY(\"hours\") * RATE(\"hourly\")", "200")]
    [InlineData("POLICY(\"bonus\")", "200")]
    [InlineData("WAGE(\"known\")", "16.12")]
    [InlineData("SLAB(\"flat\", 100)", "9")]
    [InlineData("SLAB(\"gappy\", 50)", "5")]
    [InlineData("SLAB(\"tax\", 1500)", "50")]
    [InlineData("DAYS_BETWEEN(\"start\", \"end\")", "14")]
    [InlineData("DAYS_INCLUSIVE(\"start\", \"end\")", "15")]
    public void FunctionsEvaluateAgainstContextData(string formula, string expected) =>
        Assert.Equal(decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), Evaluate(formula).AsDecimal());

    /// <summary>
    /// 150 falls in gappy's gap between 100 and 200, and lies beyond capped's last upper bound of
    /// 100; a plain number used as an IF condition is refused.
    /// </summary>
    [Theory]
    [InlineData("missing + 1", "Reference 'missing' was not found")]
    [InlineData("a / zero", "Division by zero")]
    [InlineData("SLAB(\"gappy\", 150)", "band gaps are never silently zero")]
    [InlineData("SLAB(\"capped\", 150)", "exceeds the coverage")]
    [InlineData("ROUND(a, 2, \"UP\")", "Unknown ROUND mode 'UP'")]
    [InlineData("WAGE(\"unknown\")", "returned no value")]
    [InlineData("IF(a, 1, 2)", "condition must be a boolean")]
    public void EvaluationErrorsAreFormulaErrors(string formula, string message) =>
        Assert.Contains(message, Assert.Throws<FormulaEvaluationException>(() => Evaluate(formula)).Message);

    /// <summary>
    /// An empty context has no resolver, so even the known key fails.
    /// </summary>
    [Fact]
    public void ExternalValuesNeedAResolver() =>
        Assert.Contains("requires an external resolver", Assert.Throws<FormulaEvaluationException>(() =>
            Evaluate("WAGE(\"known\")", new EvaluationContext())).Message);

    /// <summary>
    /// Unknown names and wrong argument counts are caught at compile time, before any context is
    /// seen.
    /// </summary>
    [Theory]
    [InlineData("NOPE(1)", "Unknown function 'NOPE'")]
    [InlineData("ROUND(1)", "ROUND requires 2 to 3 argument(s), got 1")]
    public void CompileRefusesUnknownShapes(string formula, string message) =>
        Assert.Contains(message, Assert.Throws<FormulaCompileException>(() =>
            FormulaCompiler.Compile(FormulaParser.Parse(formula))).Message);

    [Fact]
    public void CompileRefusesUnboundParametersAndDeepNesting()
    {
        Assert.Throws<FormulaCompileException>(() => FormulaCompiler.Compile(new ParameterNode("p", ValueKind.Number)));

        // A 1 under 499 negations is 500 levels and evaluates to −1, an odd count of sign flips;
        // one more negation makes 501 levels, which compile refuses.
        FormulaNode deep = new NumberNode(1m);
        for (var i = 1; i < 500; i++)
            deep = new UnaryNode(UnaryOperator.Negate, deep);
        Assert.Equal(-1m, FormulaCompiler.Compile(deep).Evaluate(new EvaluationContext()).Value.AsDecimal());
        Assert.Throws<FormulaCompileException>(() => FormulaCompiler.Compile(new UnaryNode(UnaryOperator.Negate, deep)));
    }

    [Fact]
    public void TraceRecordsReadsAtSummaryAndIntermediatesAtFull()
    {
        var formula = FormulaCompiler.Compile(FormulaParser.Parse("a * 2 + POLICY(\"bonus\")"));

        // Summary records the reads and the result, and carries the version passed as "7".
        var summary = formula.Evaluate(Context(), TraceVerbosity.Summary, "7")!.Trace!;
        var full = formula.Evaluate(Context(), TraceVerbosity.Full).Trace!;

        Assert.Equal("7", summary.FormulaVersion);
        Assert.Equal(
            [(TraceEntryKind.Input, "a"), (TraceEntryKind.Policy, "bonus"), (TraceEntryKind.Result, "result")],
            summary.Entries.Select(entry => (entry.Kind, entry.Name)));
        // The policy entry's detail carries the resolved level and version from the context.
        Assert.Equal("level=COMPANY; version=v2", summary.Entries[1].Detail);
        // 10 × 2 + 200 = 220.
        Assert.Equal(220m, summary.Entries[^1].Value.AsDecimal());
        // Full adds one entry per operation in evaluation order, the multiplication before the
        // addition.
        Assert.Equal(["multiply", "add"],
            full.Entries.Where(entry => entry.Kind == TraceEntryKind.Intermediate).Select(entry => entry.Name));
        // Without a verbosity, no trace is kept at all.
        Assert.Null(formula.Evaluate(Context()).Trace);
    }
}
