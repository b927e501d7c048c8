namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// A <em>Slab Table</em>: an ordered sequence of <see cref="SlabBand"/>s.
/// </summary>
public sealed class SlabTable
{
	/// <summary>Initializes a new instance of the <see cref="SlabTable"/> class.</summary>
	/// <exception cref="ArgumentException"><paramref name="name"/> is blank, or the bands are empty or overlap.</exception>
	/// <exception cref="ArgumentNullException"><paramref name="bands"/> is <see langword="null"/>.</exception>
	public SlabTable(string name, SlabMode mode, SlabValueKind valueKind, IReadOnlyList<SlabBand> bands)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		ArgumentNullException.ThrowIfNull(bands);
		if (bands.Count == 0)
			throw new ArgumentException("A slab table requires at least one band.", nameof(bands));

		// Bands are copied into a fresh array so later changes to the caller's list cannot reach
		// the table.
		var captured = new SlabBand[bands.Count];
		for (var i = 0; i < bands.Count; i++)
		{
			var band = bands[i] ?? throw new ArgumentException($"Band {i} is null.", nameof(bands));
			// Only adjacent pairs are compared, so overlap is caught only when bands arrive in
			// ascending order; a band ending exactly where the next starts (To == From) is
			// accepted.
			if (i < bands.Count - 1)
			{
				// An open-ended band must be last, since nothing can follow an unbounded upper
				// edge.
				if (band.To is null)
					throw new ArgumentException($"Band {i} is unbounded but is not the last band.", nameof(bands));
				// The next band may be null here; it is skipped now and rejected on the following
				// pass.
				if (bands[i + 1] is { } next && band.To.Value > next.From)
					throw new ArgumentException($"Band {i} (up to {band.To}) overlaps band {i + 1} (from {next.From}).", nameof(bands));
			}

			captured[i] = band;
		}

		Name = name;
		Mode = mode;
		ValueKind = valueKind;
		Bands = captured;
	}

	/// <summary>Gets the table's name; <c>"usl.ph.max"</c>, for instance.</summary>
	public string Name { get; }

	/// <summary>Gets how rows are addressed.</summary>
	public SlabMode Mode { get; }

	/// <summary>Gets what a band's value is.</summary>
	public SlabValueKind ValueKind { get; }

	/// <summary>Gets the bands, in input order. Not sorted; overlap is rejected at construction.</summary>
	public IReadOnlyList<SlabBand> Bands { get; }
}
