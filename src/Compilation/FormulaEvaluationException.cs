namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// A failure that exists only because real input data was supplied — a missing
/// reference, an unresolved lookup, an invalid shape, an overflow.
///
/// Distinct from <see cref="FormulaCompileException"/>: that means the
/// tree can never run, <em>regardless of input</em>. An evaluation
/// exception means a well-formed formula met data it could not accommodate, so
/// callers may handle it per run without rebuilding the compiled artefact.
/// </summary>
public sealed class FormulaEvaluationException(string message) : Exception(message);
