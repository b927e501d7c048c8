namespace Cydano.FormulaEngine.Validation;

/// <summary>A single finding: what, where, and how seriously.</summary>
public sealed class ValidationDiagnostic
{
    /// <summary>A diagnostic with an optional dotted path and formula name for context.</summary>
    public ValidationDiagnostic(
        ValidationSeverity severity,
        string code,
        string message,
        string? path = null,
        string? formulaName = null)
    {
        // Path and formula name may be null, while code and message must carry text.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        Severity = severity;
        Code = code;
        Message = message;
        Path = path;
        FormulaName = formulaName;
    }

    /// <summary>How serious the finding is.</summary>
    public ValidationSeverity Severity { get; }

    /// <summary>The code identifying the kind of finding.</summary>
    public string Code { get; }

    /// <summary>
    /// Human-readable description of the finding.
    /// </summary>
    public string Message { get; }

    /// <summary>Dotted location of the offending node inside its formula, or null when not applicable.</summary>
    public string? Path { get; }

    /// <summary>The formula name attached to the finding (for multi-formula validation).</summary>
    public string? FormulaName { get; }

    /// <inheritdoc />
    public override string ToString()
    {
        // For example, formula "Tax" with path "a.b" shows " [Tax: a.b]"; with neither set,
        // nothing is shown.
        var location = (FormulaName, Path) switch
        {
            (null, null) => "",
            (null, _) => $" [{Path}]",
            (_, null) => $" [{FormulaName}]",
            _ => $" [{FormulaName}: {Path}]",
        };
        // Renders as, for example, "X01 Error [Tax]: message".
        return $"{Code} {Severity}{location}: {Message}";
    }
}
