namespace Cydano.FormulaEngine.Validation;

/// <summary>The outcome of validating one formula against a schema.</summary>
/// <remarks>Valid means no Error-severity diagnostics; warnings may still be present.</remarks>
public sealed class ValidationResult
{
    /// <summary>A populated validation result built from the given diagnostic collection.</summary>
    public ValidationResult(IReadOnlyList<ValidationDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        // Starts true, so an empty list is valid; warnings and lower severities never make it
        // invalid.
        var isValid = true;
        for (var i = 0; i < diagnostics.Count; i++)
        {
            // A null entry throws instead of being skipped, so IsValid never hides a missing
            // finding.
            var diagnostic = diagnostics[i] ?? throw new ArgumentException($"Diagnostic {i} is null.", nameof(diagnostics));
            isValid &= diagnostic.Severity != ValidationSeverity.Error;
        }
        Diagnostics = diagnostics;
        IsValid = isValid;
    }

    /// <summary>True exactly when no diagnostic has <see cref="ValidationSeverity.Error"/> severity.</summary>
    public bool IsValid { get; }

    /// <summary>All findings, in the order given.</summary>
    public IReadOnlyList<ValidationDiagnostic> Diagnostics { get; }
}
