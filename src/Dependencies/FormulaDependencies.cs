namespace Cydano.FormulaEngine.Dependencies;

/// <summary>
/// The inputs a formula reads, in first-appearance order.
/// </summary>
public sealed class FormulaDependencies
{
	/// <summary>
	/// The lists are kept as given, not copied; callers must not change them afterward.
	/// </summary>
	internal FormulaDependencies(IReadOnlyList<string> references, IReadOnlyList<string> parameters)
	{
		References = references;
		Parameters = parameters;
	}

	/// <summary>
	/// Gets the reference names the formula reads, deduplicated.
	/// </summary>
	public IReadOnlyList<string> References { get; }

	/// <summary>
	/// Gets the parameter names the formula reads, deduplicated.
	/// </summary>
	public IReadOnlyList<string> Parameters { get; }
}
