namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// Output detail level for the evaluator: no trace, a summary, or full detail.
/// </summary>
public enum TraceVerbosity
{
    /// <summary>
    /// None is the zero value, so an unset verbosity produces no trace.
    /// </summary>
    None,
    Summary,
    Full,
}
