using System.Collections.ObjectModel;

namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// The bound inputs for one evaluation: definition names map to the runtime inputs, bound values, and rule tables
/// the signature declares.
/// </summary>
public sealed class EvaluationContext
{
    /// <summary>Concrete values addressed by <see cref="ParameterRole.Value"/> parameters, keyed by definition name.</summary>
    public IReadOnlyDictionary<string, FormulaValue> Values { get; init; } = ReadOnlyDictionary<string, FormulaValue>.Empty;

    /// <summary>Quantities addressed by <see cref="ParameterRole.Quantity"/> parameters, keyed by definition name.</summary>
    public IReadOnlyDictionary<string, decimal> Quantities { get; init; } = ReadOnlyDictionary<string, decimal>.Empty;

    /// <summary>Policies addressed by <see cref="ParameterRole.Policy"/> parameters, keyed by definition name.</summary>
    public IReadOnlyDictionary<string, PolicyValue> Policies { get; init; } = ReadOnlyDictionary<string, PolicyValue>.Empty;

    /// <summary>Rates addressed by <see cref="ParameterRole.Rate"/> parameters, keyed by definition name.</summary>
    public IReadOnlyDictionary<string, decimal> Rates { get; init; } = ReadOnlyDictionary<string, decimal>.Empty;

    /// <summary>Rule tables addressed by <see cref="ParameterRole.SlabTable"/> parameters, keyed by definition name.</summary>
    public IReadOnlyDictionary<string, SlabTable> SlabTables { get; init; } =
        ReadOnlyDictionary<string, SlabTable>.Empty;

    /// <summary>Dates addressed by <see cref="ParameterRole.Date"/> parameters, keyed by definition name.</summary>
    public IReadOnlyDictionary<string, DateOnly> Dates { get; init; } = ReadOnlyDictionary<string, DateOnly>.Empty;

    /// <summary>Resolves mapped external references; absent means every reference that needs one resolves absent.</summary>
    public ExternalValueResolver? ExternalResolver { get; init; }
}
