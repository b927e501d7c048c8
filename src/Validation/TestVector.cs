using Cydano.FormulaEngine.Evaluation;

namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// A scenario for a formula set: concrete inputs, and the value each named formula should produce against
/// *those* inputs.
///
/// <para>
/// Passing vectors prove the formulas compute the expected values against the inputs written; they say
/// nothing about whether those inputs were right.
/// </para>
/// </summary>
public sealed class TestVector
{
    /// <summary>A named scenario with the inputs to evaluate and the values each formula should produce.</summary>
    public TestVector(string name, EvaluationContext context, IReadOnlyDictionary<string, FormulaValue> expected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(expected);
        // An empty expected map is allowed; such a vector then has no checks and always passes.
        foreach (var (formulaName, value) in expected)
        {
            // An Unset expectation could never be compared meaningfully against a produced value,
            // so it is rejected when the vector is built.
            if (value.Kind == Ast.ValueKind.Any)
            {
                throw new ArgumentException(
                    $"Expected value for '{formulaName}' is unset — every expectation needs a concrete value.",
                    nameof(expected));
            }
        }
        Name = name;
        Context = context;
        Expected = expected;
    }

    /// <summary>The scenario's name.</summary>
    public string Name { get; }

    /// <summary>Concrete inputs the formulas are evaluated against.</summary>
    public EvaluationContext Context { get; }

    /// <summary>Formula name → the value it must produce against <see cref="Context"/>.</summary>
    public IReadOnlyDictionary<string, FormulaValue> Expected { get; }
}
