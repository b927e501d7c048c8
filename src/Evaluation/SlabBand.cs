namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// A contiguous, policy-defined range of a slab table: from <see cref="From"/> up to, but not including,
/// <see cref="To"/>. Bands are authored as regulation rows with a lower and an upper bound and are consumed directly
/// as policies — there is no formula text.
/// </summary>
public sealed class SlabBand
{
    /// <summary>Creates a band covering <c>[from, to)</c>; <paramref name="to"/> must be above <paramref name="from"/>.</summary>
    /// <param name="from">Inclusive lower bound.</param>
    /// <param name="to">Exclusive upper bound, or <c>null</c> for an open-ended top band.</param>
    /// <param name="value">The band's value: a money amount for brackets, a rate otherwise.</param>
    public SlabBand(decimal from, decimal? to, decimal value)
    {
        // An empty or inverted band such as [5,5) or [5,3) is refused; a null upper bound makes an
        // open-ended top band.
        if (to is not null && to <= from)
        {
            throw new ArgumentException($"Band upper bound {to} must be greater than lower bound {from}.", nameof(to));
        }

        From = from;
        To = to;
        Value = value;
    }

    /// <summary>Inclusive lower bound of the band.</summary>
    public decimal From { get; }

    /// <summary>Exclusive upper bound of the band, or <c>null</c> for an open-ended top band.</summary>
    public decimal? To { get; }

    /// <summary>The band's value: a fixed amount in an <c>Amount</c> table, a rate in a <c>Rate</c> table.</summary>
    public decimal Value { get; }
}
