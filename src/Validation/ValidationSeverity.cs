namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// How serious a validation diagnostic is. <c>Warning</c> findings indicate a
/// likely mistake; <c>Error</c> findings indicate a formula that cannot
/// produce a meaningful result.
/// </summary>
public enum ValidationSeverity
{
    /// <summary>
    /// Warning is declared before Error, so Error compares greater.
    /// </summary>
    Warning,
    Error,
}
