namespace Cydano.FormulaEngine.Dependencies;

/// <summary>
/// Thrown when formula references form a cycle with no order in which every formula can be
/// evaluated after the ones it depends on.
/// </summary>
public sealed class FormulaCycleException : Exception
{
	/// <summary>Initializes a new instance of the <see cref="FormulaCycleException"/> class.</summary>
	/// <exception cref="ArgumentNullException"><paramref name="cycle"/> is <see langword="null"/>.</exception>
	public FormulaCycleException(IReadOnlyList<string> cycle)
		: base(BuildMessage(cycle))
	{
		Cycle = cycle;
	}

	/// <summary>
	/// Gets the formula names in one cycle, listed so that each references the next and the last
	/// references the first.
	/// </summary>
	public IReadOnlyList<string> Cycle { get; }

	private static string BuildMessage(IReadOnlyList<string> cycle)
	{
		// The check lives here because the message is built before the constructor body can run.
		ArgumentNullException.ThrowIfNull(cycle);
		return $"Formula dependencies contain a cycle: {string.Join(" -> ", cycle)}.";
	}
}
