/*
 * Runs test vectors over a formula set and checks the report. Formulas run in dependency order,
 * each expected value becomes its own check, and an evaluation error fails the check with no
 * actual value.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Evaluation;
using Cydano.FormulaEngine.Parsing;
using Cydano.FormulaEngine.Validation;

namespace Cydano.FormulaEngine.Tests;

public class TestVectorTests
{
    [Fact]
    public void VectorsRunInDependencyOrderAndReportEachCheck()
    {
        var formulas = new Dictionary<string, FormulaNode>
        {
            ["net"] = FormulaParser.Parse("gross - 5"),
            ["gross"] = FormulaParser.Parse("hours * 10"),
        };
        var hours = new EvaluationContext { Values = new Dictionary<string, FormulaValue> { ["hours"] = FormulaValue.Of(2m) } };

        // net reads gross, so gross runs first though listed second; 2 × 10 − 5 = 15 matches the
        // expected 15.00.
        var report = TestVectorRunner.Run(formulas,
        [
            new TestVector("pass", hours, new Dictionary<string, FormulaValue> { ["net"] = FormulaValue.Of(15.00m) }),
            new TestVector("wrong", hours, new Dictionary<string, FormulaValue>
            {
                ["net"] = FormulaValue.Of(99m),
                ["nope"] = FormulaValue.Of(1m),
            }),
            new TestVector("error", new EvaluationContext(), new Dictionary<string, FormulaValue> { ["gross"] = FormulaValue.Of(20m) }),
        ]);

        Assert.False(report.AllPassed);
        Assert.Equal([true, false, false], report.Vectors.Select(vector => vector.Passed));
        Assert.Equal(["net", "nope"], report.Vectors[1].Checks.Select(check => check.FormulaName));
        Assert.Equal("Expected 99 (Number) but got 15 (Number).", report.Vectors[1].Checks[0].Error);
        // An expected name missing from the set fails its own check, alongside the other checks.
        Assert.Equal("No formula named 'nope' in the set.", report.Vectors[1].Checks[1].Error);
        // The empty context has no hours, so the error is recorded and no actual value is set.
        Assert.Contains("Reference 'hours' was not found", report.Vectors[2].Checks[0].Error);
        Assert.Null(report.Vectors[2].Checks[0].Actual);
    }
}
