namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// How a slab band's stored value is interpreted. <c>Amount</c> bands carry
/// a fixed amount; <c>Rate</c> bands carry a fraction (a 62% band carries
/// Value = 0.62).
/// </summary>
public enum SlabValueKind
{
    Amount,
    /// <summary>
    /// A 5% rate band stores 0.05, not 5.
    /// </summary>
    Rate,
}
