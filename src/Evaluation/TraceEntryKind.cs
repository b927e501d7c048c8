namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// Categorisation of a line in the evaluation trace.
/// </summary>
public enum TraceEntryKind
{
    /// <summary>
    /// Input is the zero value, so an unset kind reads as Input.
    /// </summary>
    Input,
    Quantity,
    Policy,
    Rate,
    Slab,
    External,
    Intermediate,
    Result,
    Proration,
    Date,
}
