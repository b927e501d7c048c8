/*
 * Records one calculation as an optional formula version plus the ordered list of steps it is
 * given. Each TraceEntry names one step by kind and name, and carries that step's computed value
 * and optional detail text.
 */
namespace Cydano.FormulaEngine.Evaluation;

/// <summary>An ordered, versioned record of a calculation.</summary>
public sealed class CalculationTrace
{
    public CalculationTrace(string? formulaVersion, IReadOnlyList<TraceEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        FormulaVersion = formulaVersion;
        Entries = entries;
    }

    public string? FormulaVersion { get; }

    public IReadOnlyList<TraceEntry> Entries { get; }
}

/// <summary>One step of a calculation's trace.</summary>
public sealed class TraceEntry
{
    public TraceEntry(TraceEntryKind kind, string name, FormulaValue value, string? detail = null)
    {
        // A null, empty or whitespace-only name throws, while a null detail is accepted.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Kind = kind;
        Name = name;
        Value = value;
        Detail = detail;
    }

    public TraceEntryKind Kind { get; }

    public string Name { get; }

    public FormulaValue Value { get; }

    public string? Detail { get; }
}
