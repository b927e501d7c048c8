using Cydano.FormulaEngine.Evaluation;

namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// Records trace entries during a single evaluation of a compiled formula. Created fresh per call so
/// the compiled delegate itself holds no mutable state and stays safe to cache and reuse.
/// </summary>
internal sealed class TraceCollector(TraceVerbosity verbosity)
{
    /// <summary>
    /// Entries are appended in evaluation order, so reading them in order replays how the result
    /// was reached.
    /// </summary>
    internal List<TraceEntry> Entries { get; } = [];

    internal void Read(TraceEntryKind kind, string name, FormulaValue value, string? detail = null) =>
        Entries.Add(new TraceEntry(kind, name, value, detail));

    /// <summary>
    /// Intermediate values are recorded only at Full verbosity, while reads are always recorded.
    /// </summary>
    internal void Intermediate(string name, FormulaValue value)
    {
        if (verbosity == TraceVerbosity.Full)
        {
            Entries.Add(new TraceEntry(TraceEntryKind.Intermediate, name, value));
        }
    }
}
