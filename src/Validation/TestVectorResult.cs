namespace Cydano.FormulaEngine.Validation;

/// <summary>All formula checks for one vector.</summary>
public sealed class TestVectorResult
{
    /// <summary>A populated vector result whose pass flag feeds the report-level gate.</summary>
    public TestVectorResult(string vectorName, IReadOnlyList<TestVectorCheck> checks)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vectorName);
        ArgumentNullException.ThrowIfNull(checks);
        // Starts true, so a vector with no checks counts as passed.
        var passed = true;
        for (var i = 0; i < checks.Count; i++)
        {
            var check = checks[i] ?? throw new ArgumentException($"Check {i} is null.", nameof(checks));
            // Every check is visited, with no early exit, so each null entry is still caught.
            passed &= check.Passed;
        }
        VectorName = vectorName;
        Checks = checks;
        Passed = passed;
    }

    /// <summary>The vector's name.</summary>
    public string VectorName { get; }

    /// <summary>One check per expectation, in name order.</summary>
    public IReadOnlyList<TestVectorCheck> Checks { get; }

    /// <summary>Whether every expectation in this vector passed.</summary>
    public bool Passed { get; }
}
