/*
 * Checks three things: extraction lists each input once, in first-appearance order; a graph of
 * named formulas evaluates each formula after the ones it reads and reports names no formula
 * defines as external inputs; and a cycle comes back as its path.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Dependencies;
using Cydano.FormulaEngine.Parsing;

namespace Cydano.FormulaEngine.Tests;

public class DependencyTests
{
    [Fact]
    public void ExtractListsInputsInFirstAppearanceOrder()
    {
        var dependencies = DependencyExtractor.Extract(new BinaryNode(BinaryOperator.Add,
            FormulaParser.Parse("b + a * b"), new ParameterNode("p", ValueKind.Number)));

        Assert.Equal(["b", "a"], dependencies.References);
        Assert.Equal(["p"], dependencies.Parameters);
    }

    [Fact]
    public void GraphOrdersFormulasAfterTheirSources()
    {
        var graph = DependencyGraph.Build(new Dictionary<string, FormulaNode>
        {
            ["total"] = FormulaParser.Parse("net + tax + bonus"),
            ["net"] = FormulaParser.Parse("gross - tax"),
            ["tax"] = FormulaParser.Parse("gross * 0.1"),
        });

        // total is listed first yet runs last, since it reads net and tax.
        Assert.Equal(["tax", "net", "total"], graph.EvaluationOrder);
        Assert.Equal(["bonus", "gross"], graph.ExternalInputs);
    }

    [Fact]
    public void GraphNamesTheCycle()
    {
        var error = Assert.Throws<FormulaCycleException>(() => DependencyGraph.Build(new Dictionary<string, FormulaNode>
        {
            ["a"] = FormulaParser.Parse("b + 1"),
            ["b"] = FormulaParser.Parse("c"),
            ["c"] = FormulaParser.Parse("b"),
        }));

        // a leads into the loop but is not part of it, so the path runs b, c, b.
        Assert.Equal(["b", "c", "b"], error.Cycle);
    }
}
