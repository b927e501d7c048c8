namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// How a slab table is interpreted. <c>Lookup</c> picks a single band and
/// returns its value. <c>Marginal</c> walks bands from lowest to highest,
/// summing the contribution of each band.
/// </summary>
public enum SlabMode
{
    /// <summary>
    /// Lookup is the zero value, so an unset mode means Lookup.
    /// </summary>
    Lookup,
    Marginal,
}
