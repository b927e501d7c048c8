using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Dependencies;

/// <summary>
/// Dependency information for a set of related formulas: a total evaluation order, the
/// per-formula dependencies, and the references that no formula answers.
/// </summary>
public sealed class DependencyGraph
{
	private DependencyGraph(
		IReadOnlyList<string> evaluationOrder,
		IReadOnlyDictionary<string, FormulaDependencies> dependencies,
		IReadOnlyList<string> externalInputs)
	{
		EvaluationOrder = evaluationOrder;
		Dependencies = dependencies;
		ExternalInputs = externalInputs;
	}

	/// <summary>
	/// Gets the formula names in an order where each formula follows every formula it references.
	/// </summary>
	public IReadOnlyList<string> EvaluationOrder { get; }

	/// <summary>Gets the dependencies of each formula, keyed by the formula's reference name.</summary>
	public IReadOnlyDictionary<string, FormulaDependencies> Dependencies { get; }

	/// <summary>
	/// Gets the reference names used by the formulas that no formula answers.
	/// </summary>
	public IReadOnlyList<string> ExternalInputs { get; }

	/// <summary>
	/// Builds the graph for the given formulas, keyed by reference name.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="formulas"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentException">A key is blank or a formula is <see langword="null"/>.</exception>
	/// <exception cref="FormulaCycleException">The formulas reference each other in a cycle.</exception>
	public static DependencyGraph Build(IReadOnlyDictionary<string, FormulaNode> formulas)
	{
		ArgumentNullException.ThrowIfNull(formulas);

		var dependencies = new Dictionary<string, FormulaDependencies>(StringComparer.Ordinal);
		foreach (var (name, formula) in formulas)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(name, nameof(formulas));
			if (formula is null)
				throw new ArgumentException($"Formula '{name}' is null.", nameof(formulas));
			// Add throws on a duplicate key, though a dictionary input already rules that out.
			dependencies.Add(name, DependencyExtractor.Extract(formula));
		}

		// A reference is internal when a formula answers to it, and external otherwise.
		// Each formula's internal dependencies are those references, deduplicated.
		var internalDependencies = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		var internalDependents = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		var externalInputs = new SortedSet<string>(StringComparer.Ordinal);
		foreach (var (name, info) in dependencies)
		{
			var internalSources = new List<string>();
			// References arrive deduplicated from the extractor, so each internal dependency is
			// counted once in the in-degree below.
			foreach (var reference in info.References)
			{
				if (dependencies.ContainsKey(reference))
				{
					internalSources.Add(reference);
					if (!internalDependents.TryGetValue(reference, out var dependents))
						internalDependents[reference] = dependents = [];
					// The reverse edge lets the scheduler find whom to release once a formula is
					// emitted.
					dependents.Add(name);
				}
				else
				{
					// The sorted set gives ExternalInputs a stable ordinal order and removes
					// duplicates across formulas.
					externalInputs.Add(reference);
				}
			}

			internalDependencies[name] = internalSources;
		}

		// Kahn's algorithm, with a sorted ready set so the order is independent of dictionary
		// layout. Any formula left unemitted sits on a cycle.
		var unresolvedCount = new Dictionary<string, int>(StringComparer.Ordinal);
		var ready = new SortedSet<string>(StringComparer.Ordinal);
		foreach (var (name, sources) in internalDependencies)
		{
			// Each formula starts with the number of distinct formulas it reads; it becomes ready
			// at zero.
			unresolvedCount[name] = sources.Count;
			if (sources.Count == 0)
				ready.Add(name);
		}

		var order = new List<string>(dependencies.Count);
		while (ready.Count > 0)
		{
			// Always taking the ordinal smallest ready name makes the order deterministic; for
			// ready {"b", "a"}, "a" is emitted first.
			var next = ready.Min!;
			ready.Remove(next);
			order.Add(next);

			if (!internalDependents.TryGetValue(next, out var dependents))
				continue;
			foreach (var dependent in dependents)
			{
				if (--unresolvedCount[dependent] == 0)
					ready.Add(dependent);
			}
		}

		// Fewer emitted than defined means some counts never reached zero, which only a cycle
		// causes.
		if (order.Count < dependencies.Count)
			throw new FormulaCycleException(FindCycle(internalDependencies, unresolvedCount));

		return new DependencyGraph(order, dependencies, [.. externalInputs]);
	}

	/// <summary>
	/// Extracts a concrete cycle from the formulas that Kahn's algorithm could not schedule. Those
	/// formulas all participate in, or depend on, a cycle; walking internal dependencies among
	/// them always returns to a formula already walked, so the rotation of the path from that
	/// formula back to itself is the cycle.
	/// </summary>
	private static List<string> FindCycle(
		Dictionary<string, List<string>> internalDependencies,
		Dictionary<string, int> unresolvedCount)
	{
		var onCycle = new SortedSet<string>(StringComparer.Ordinal);
		foreach (var (name, count) in unresolvedCount)
		{
			// Formulas with a remaining count are those unscheduled; an emitted formula always
			// ends at zero.
			if (count > 0)
				onCycle.Add(name);
		}

		var path = new List<string>();
		var position = new Dictionary<string, int>(StringComparer.Ordinal);
		// Starting from the smallest name and choosing the smallest next step makes the reported
		// cycle repeatable.
		var current = onCycle.Min!;
		while (position.TryAdd(current, path.Count))
		{
			path.Add(current);
			// Every unscheduled formula has at least one unscheduled source, so First never finds
			// an empty sequence.
			current = internalDependencies[current]
				.Where(onCycle.Contains)
				.Order(StringComparer.Ordinal)
				.First();
		}

		var start = position[current];
		// The path may begin with a lead-in to the cycle; slicing from the first repeat keeps only
		// the loop. Path a, b, c with c -> b yields b, c, b.
		var cycle = path.GetRange(start, path.Count - start);
		// The repeated name is appended so the message reads as a closed loop, for example "b -> c
		// -> b".
		cycle.Add(current);
		return cycle;
	}
}
