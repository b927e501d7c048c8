using Cydano.FormulaEngine.Evaluation;

namespace Cydano.FormulaEngine.Validation;

/// <summary>One formula's result against the vector.</summary>
public sealed class TestVectorCheck
{
    /// <summary>A populated check built from a vector and a formula's name.</summary>
    public TestVectorCheck(string formulaName, FormulaValue expected, FormulaValue? actual, string? error)
    {
        // Expected, actual and error are not cross-checked here, so a caller may build a check
        // with an error and a matching actual at once.
        ArgumentException.ThrowIfNullOrWhiteSpace(formulaName);
        FormulaName = formulaName;
        Expected = expected;
        Actual = actual;
        Error = error;
    }

    /// <summary>The formula name.</summary>
    public string FormulaName { get; }

    /// <summary>The value the vector expects.</summary>
    public FormulaValue Expected { get; }

    /// <summary>The value the formula produced — null when evaluation failed (<see cref="Error"/> says why).</summary>
    public FormulaValue? Actual { get; }

    /// <summary>Why the check failed or couldn't run — evaluation error, value mismatch, unknown formula
    /// name. Null exactly when <see cref="Passed"/>.</summary>
    public string? Error { get; }

    /// <summary>Whether the formula produced the expected value.</summary>
    public bool Passed => Error is null;
}
