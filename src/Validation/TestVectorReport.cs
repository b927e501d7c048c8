namespace Cydano.FormulaEngine.Validation;

/// <summary>The run over all vectors.</summary>
public sealed class TestVectorReport
{
    /// <summary>A populated report over the given per-vector results.</summary>
    public TestVectorReport(IReadOnlyList<TestVectorResult> vectors)
    {
        ArgumentNullException.ThrowIfNull(vectors);
        // Starts true, so an empty list reports AllPassed.
        var allPassed = true;
        for (var i = 0; i < vectors.Count; i++)
        {
            // A null entry is rejected up front so that AllPassed is never computed over a gap.
            var vector = vectors[i] ?? throw new ArgumentException($"Vector result {i} is null.", nameof(vectors));
            allPassed &= vector.Passed;
        }
        Vectors = vectors;
        AllPassed = allPassed;
    }

    /// <summary>One result per vector run, in input order.</summary>
    public IReadOnlyList<TestVectorResult> Vectors { get; }

    /// <summary>True exactly when every vector passed.</summary>
    public bool AllPassed { get; }
}
