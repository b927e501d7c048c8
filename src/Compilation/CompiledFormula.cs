using Cydano.FormulaEngine.Evaluation;

namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// A formula compiled to a delegate. Immutable and thread-safe: evaluation state lives in the
/// <see cref="EvaluationContext"/> and the per-run <see cref="TraceCollector"/>, never here.
/// </summary>
public sealed class CompiledFormula
{
	private readonly Func<EvaluationContext, TraceCollector?, FormulaValue> _body;

	internal CompiledFormula(string hash, Func<EvaluationContext, TraceCollector?, FormulaValue> body)
	{
		Hash = hash;
		_body = body;
	}

	/// <summary>Gets the AST hash this formula was compiled from; the cache key.</summary>
	public string Hash { get; }

	/// <summary>
	/// Evaluates the formula against <paramref name="context"/>.
	/// </summary>
	/// <param name="formulaVersion">The version to stamp the trace with; the value is opaque.</param>
	public EvaluationResult Evaluate(
		EvaluationContext context,
		TraceVerbosity verbosity = TraceVerbosity.None,
		string? formulaVersion = null)
	{
		ArgumentNullException.ThrowIfNull(context);

		// With no trace, the body gets a null collector and no trace objects are allocated.
		if (verbosity is TraceVerbosity.None)
			return new EvaluationResult(_body(context, null), null);

		var collector = new TraceCollector(verbosity);
		var value = _body(context, collector);
		// The final value is recorded last, after every entry the body wrote.
		collector.Read(TraceEntryKind.Result, "result", value, null);
		// Each call creates its own collector, so concurrent evaluations never share trace state.
		return new EvaluationResult(value, new CalculationTrace(formulaVersion, collector.Entries));
	}
}
