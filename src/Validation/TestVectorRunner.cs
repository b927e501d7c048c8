/*
 * Compiles the formula set once in dependency order, then runs each vector on its own: the
 * vector's inputs seed a fresh value map, each formula is evaluated in order and its result is
 * written back into that map so later formulas can read it, and the expectations are then compared
 * against what was produced. The compiled formulas are shared by all vectors; the value map
 * belongs to one vector run only.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Dependencies;
using Cydano.FormulaEngine.Evaluation;

namespace Cydano.FormulaEngine.Validation;

/// <summary>Runs test vectors against a formula set and reports each expectation's outcome.</summary>
public static class TestVectorRunner
{
    /// <summary>
    /// Compiles every formula once (through <paramref name="cache"/> when given), then evaluates each
    /// vector in dependency order and compares the results with its expectations.
    /// </summary>
    public static TestVectorReport Run(
        IReadOnlyDictionary<string, FormulaNode> formulas,
        IReadOnlyList<TestVector> vectors,
        CompiledFormulaCache? cache = null)
    {
        ArgumentNullException.ThrowIfNull(formulas);
        ArgumentNullException.ThrowIfNull(vectors);
        var graph = DependencyGraph.Build(formulas);
        // Compilation happens before any vector runs, so each formula is compiled once however
        // many vectors there are.
        var compiled = new Dictionary<string, CompiledFormula>(StringComparer.Ordinal);
        foreach (var name in graph.EvaluationOrder)
        {
            compiled[name] = cache is null
                ? FormulaCompiler.Compile(formulas[name])
                : cache.GetOrCompile(formulas[name]);
        }

        var results = new List<TestVectorResult>(vectors.Count);
        for (var i = 0; i < vectors.Count; i++)
        {
            var vector = vectors[i] ?? throw new ArgumentException($"Vector {i} is null.", nameof(vectors));
            results.Add(RunVector(vector, graph.EvaluationOrder, compiled));
        }
        return new TestVectorReport(results);
    }

    private static TestVectorResult RunVector(
        TestVector vector,
        IReadOnlyList<string> evaluationOrder,
        Dictionary<string, CompiledFormula> compiled)
    {
        // A copy, so writing formula results below never changes the vector's own input dictionary
        // and each vector starts from its inputs alone.
        var values = new Dictionary<string, FormulaValue>(StringComparer.Ordinal);
        foreach (var (name, value) in vector.Context.Values)
        {
            values[name] = value;
        }

        // Only Values is replaced; the other lookups are passed through from the vector unchanged.
        var context = new EvaluationContext
        {
            Values = values,
            Quantities = vector.Context.Quantities,
            Policies = vector.Context.Policies,
            Rates = vector.Context.Rates,
            SlabTables = vector.Context.SlabTables,
            Dates = vector.Context.Dates,
            ExternalResolver = vector.Context.ExternalResolver,
        };

        var actuals = new Dictionary<string, FormulaValue>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in evaluationOrder)
        {
            try
            {
                var result = compiled[name].Evaluate(context, TraceVerbosity.None, null).Value;
                actuals[name] = result;
                // Feeding the result back lets later formulas in the evaluation order read it by
                // name; an input with the same name is overwritten.
                values[name] = result;
            }
            catch (FormulaEvaluationException ex)
            {
                // The error is recorded and the loop moves on to the next formula; any other
                // exception type propagates out of Run.
                errors[name] = ex.Message;
            }
        }

        var checks = new List<TestVectorCheck>(vector.Expected.Count);
        // Ordinal order puts uppercase before lowercase, so "Tax" is checked before "net".
        foreach (var name in vector.Expected.Keys.Order(StringComparer.Ordinal))
        {
            var expected = vector.Expected[name];
            // Errors are checked first because a failed formula has no actual value and would
            // otherwise be reported as an unknown name.
            if (errors.TryGetValue(name, out var error))
            {
                checks.Add(new TestVectorCheck(name, expected, null, error));
            }
            else if (!actuals.TryGetValue(name, out var actual))
            {
                checks.Add(new TestVectorCheck(name, expected, null, $"No formula named '{name}' in the set."));
            }
            else
            {
                checks.Add(new TestVectorCheck(
                    name,
                    expected,
                    actual,
                    Matches(expected, actual) ? null : $"Expected {expected} but got {actual}."));
            }
        }
        return new TestVectorResult(vector.Name, checks);
    }

    private static bool Matches(FormulaValue expected, FormulaValue actual)
    {
        // Two numeric values compare by their decimal form, so numeric values with equal decimals
        // match; any other pair uses the values' own equality.
        if (expected.IsNumeric && actual.IsNumeric)
        {
            return expected.AsDecimal() == actual.AsDecimal();
        }
        return expected == actual;
    }
}
