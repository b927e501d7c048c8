using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Serialization;

namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// Holds compiled formulas keyed by AST hash, evicting the least recently used entry past
/// <see cref="Capacity"/>. Thread-safe.
/// </summary>
/// <remarks>
/// <para>
/// Keying by AST hash rather than by formula identity is what makes this a cache rather than a
/// registry: a formula with the same logic as one already compiled reuses its delegate.
/// </para>
/// <para>
/// The lock is held only across dictionary and recency-list mutations, never across compilation.
/// Two threads racing on the same unseen formula both compile; the first to finish publishes and
/// the second returns the published delegate instead of its own. Evaluation never holds the lock.
/// </para>
/// </remarks>
public sealed class CompiledFormulaCache
{
	private readonly Dictionary<string, LinkedListNode<CompiledFormula>> _byHash;
	private readonly Lock _gate = new();
	private readonly LinkedList<CompiledFormula> _recency = [];

	/// <summary>Initializes a new instance of the <see cref="CompiledFormulaCache"/> class.</summary>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="capacity"/> is less than 1.</exception>
	public CompiledFormulaCache(int capacity = 1024)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
		Capacity = capacity;
		_byHash = new Dictionary<string, LinkedListNode<CompiledFormula>>(StringComparer.Ordinal);
	}

	/// <summary>Gets the maximum number of formulas retained.</summary>
	public int Capacity { get; }

	/// <summary>Gets how many formulas are currently cached.</summary>
	public int Count
	{
		get
		{
			using var scope = _gate.EnterScope();
			return _byHash.Count;
		}
	}

	/// <summary>
	/// Returns the compiled form of <paramref name="root"/>, compiling and caching it if no
	/// structurally identical formula has been compiled before.
	/// </summary>
	public CompiledFormula GetOrCompile(FormulaNode root)
	{
		ArgumentNullException.ThrowIfNull(root);

		var hash = AstHash.Compute(root);
		// The hash is computed outside the lock, so only the lookup and reordering are serialized.
		using (var scope = _gate.EnterScope())
		{
			if (_byHash.TryGetValue(hash, out var cached))
			{
				// Moving a hit to the front keeps the list's tail as the least recently used
				// entry.
				_recency.Remove(cached);
				_recency.AddFirst(cached);
				return cached.Value;
			}
		}

		// Compiled outside the lock: if another thread publishes first, its delegate wins.
		var compiled = FormulaCompiler.Compile(root, hash);

		using (var scope = _gate.EnterScope())
		{
			// Another thread may have published the same hash while this one compiled; returning
			// its entry keeps one delegate per hash, and this compilation is discarded.
			if (_byHash.TryGetValue(hash, out var raced))
			{
				_recency.Remove(raced);
				_recency.AddFirst(raced);
				return raced.Value;
			}

			// The count never exceeds Capacity, because every insert goes through this check under
			// the lock; equality therefore means full.
			if (_byHash.Count == Capacity)
			{
				var least = _recency.Last!;
				_recency.RemoveLast();
				// The evicted entry's own Hash is its dictionary key, so list and dictionary stay
				// in step.
				_byHash.Remove(least.Value.Hash);
			}

			var node = _recency.AddFirst(compiled);
			_byHash.Add(hash, node);
			return compiled;
		}
	}
}
