using Cydano.FormulaEngine.Evaluation;

namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// Describes a slab table for validation: how it is applied and what its value is about.
/// </summary>
public readonly struct SlabTableSignature
{
    /// <summary>A signature for the inputs a slab call is lint-checked against.</summary>
    /// <param name="mode">Whether the table is looked up or applied marginally.</param>
    /// <param name="valueKind">What the table's value is about.</param>
    public SlabTableSignature(SlabMode mode, SlabValueKind valueKind)
    {
        // Only stores the two values; the constructor validates nothing, and a default struct
        // carries the enums' zero values.
        Mode = mode;
        ValueKind = valueKind;
    }

    /// <summary>Whether the table is looked up or applied marginally.</summary>
    public SlabMode Mode { get; }

    /// <summary>What the table's value is about.</summary>
    public SlabValueKind ValueKind { get; }
}
