/*
 * Checks that the tree hash ignores spacing and trailing zeros but not operand order or parameter
 * kind, and that the compiled cache shares equal trees and evicts the least recently used first.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Parsing;
using Cydano.FormulaEngine.Serialization;

namespace Cydano.FormulaEngine.Tests;

public class HashTests
{
    [Fact]
    public void EqualTreesHashAlikeAndDifferentTreesDiffer()
    {
        Assert.Equal(AstHash.Compute(FormulaParser.Parse("a + 1.50")), AstHash.Compute(FormulaParser.Parse("a+1.5")));
        Assert.Equal(AstHash.Compute(new NumberNode(1.5m)), AstHash.Compute(new NumberNode(1.50m)));
        Assert.NotEqual(AstHash.Compute(FormulaParser.Parse("a + 1")), AstHash.Compute(FormulaParser.Parse("1 + a")));
        Assert.NotEqual(
            AstHash.Compute(new ParameterNode("p", ValueKind.Money)),
            AstHash.Compute(new ParameterNode("p", ValueKind.Rate)));
    }

    [Fact]
    public void CacheSharesEqualTreesAndEvictsTheLeastRecentlyUsed()
    {
        var cache = new CompiledFormulaCache(capacity: 2);
        var first = cache.GetOrCompile(FormulaParser.Parse("a + 1"));
        // a+1.0 is the same tree as a + 1.
        Assert.Same(first, cache.GetOrCompile(FormulaParser.Parse("a+1.0")));

        // With capacity 2, reading a + 1 again leaves a + 2 least recent, so adding a + 3 evicts a
        // + 2 and it is compiled anew.
        var second = cache.GetOrCompile(FormulaParser.Parse("a + 2"));
        cache.GetOrCompile(FormulaParser.Parse("a + 1"));
        cache.GetOrCompile(FormulaParser.Parse("a + 3"));

        Assert.Equal(2, cache.Count);
        Assert.Same(first, cache.GetOrCompile(FormulaParser.Parse("a + 1")));
        Assert.NotSame(second, cache.GetOrCompile(FormulaParser.Parse("a + 2")));
    }
}
