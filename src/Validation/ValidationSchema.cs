using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// The environment a formula is validated against before it ever reaches the compiler: which
/// references, functions and parameters exist, and what kind each one is. When any set is
/// null, that namespace is not checked (permissive by default).
/// </summary>
public sealed class ValidationSchema
{
    /// <summary>A fully permissive schema; nothing is checked until the caller narrows it.</summary>
    public static ValidationSchema Permissive { get; } = new();

    /// <summary>Named references and their kinds; null disables reference checking.</summary>
    public IReadOnlyDictionary<string, ValueKind>? References { get; init; }

    /// <summary>Known quantity names; null disables quantity checking.</summary>
    public IReadOnlySet<string>? Quantities { get; init; }

    /// <summary>Callable function names, including builtins.</summary>
    public IReadOnlySet<string>? Functions { get; init; }

    /// <summary>Policy-lookup names and the kind each returns; null disables policy-lookup checking.</summary>
    public IReadOnlyDictionary<string, ValueKind>? Policies { get; init; }

    /// <summary>Rate names a Rate node may reference; null disables rate-lookup checking.</summary>
    public IReadOnlySet<string>? Rates { get; init; }

    /// <summary>Slab-table names → <see cref="SlabTableSignature"/> (mode and value kind); null disables
    /// slab checking.</summary>
    public IReadOnlyDictionary<string, SlabTableSignature>? SlabTables { get; init; }

    /// <summary>Date parameter names a DateExpr may reference; null disables date-parameter checking.</summary>
    public IReadOnlySet<string>? Dates { get; init; }

    /// <summary>
    /// Whether bare Parameter nodes are allowed at all. Defaults to false.
    /// </summary>
    public bool AllowParameters { get; init; }
}
