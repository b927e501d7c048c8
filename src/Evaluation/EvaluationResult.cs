namespace Cydano.FormulaEngine.Evaluation;

/// <summary>The outcome of evaluating a formula: a typed value plus an optional trace.</summary>
public sealed class EvaluationResult
{
    /// <summary>
    /// The trace is null when the caller did not ask for one.
    /// </summary>
    public EvaluationResult(FormulaValue value, CalculationTrace? trace = null)
    {
        Value = value;
        Trace = trace;
    }

    public FormulaValue Value { get; }

    public CalculationTrace? Trace { get; }
}
