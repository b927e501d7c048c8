namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// The contract the formula language guarantees, held as data
/// rather than only as switch cases — so the arity a formula was type-checked
/// against and the arity a function is emitted with cannot disagree.
///
/// The cross-domain functions — SLAB, POLICY, RATE, QTY, WAGE and the date
/// functions — are registered here alongside the arithmetic ones.
/// </summary>
internal static class FunctionRegistry
{
    /// <summary>
    /// Ordinal keys: a lookup matches only exact, case-sensitive spellings.
    /// </summary>
    private static readonly Dictionary<string, FunctionSignature> Signatures = new Dictionary<string, FunctionSignature>(StringComparer.Ordinal)
    {
        ["ROUND"] = new(MinArity: 2, MaxArity: 3),
        ["CEIL"] = new(MinArity: 1, MaxArity: 1),
        ["FLOOR"] = new(MinArity: 1, MaxArity: 1),
        ["MIN"] = new(MinArity: 1, MaxArity: int.MaxValue),
        ["MAX"] = new(MinArity: 1, MaxArity: int.MaxValue),
        ["IF"] = new(MinArity: 3, MaxArity: 3),

        ["SLAB"] = new(MinArity: 2, MaxArity: 2),
        ["QTY"] = new(MinArity: 1, MaxArity: 1),
        ["POLICY"] = new(MinArity: 1, MaxArity: 1),
        ["RATE"] = new(MinArity: 1, MaxArity: 1),
        ["WAGE"] = new(MinArity: 1, MaxArity: 1),

        ["PCT"] = new(MinArity: 1, MaxArity: 1),
        ["PRORATE"] = new(MinArity: 3, MaxArity: 3),
        ["DAYS_BETWEEN"] = new(MinArity: 2, MaxArity: 2),
        ["DAYS_INCLUSIVE"] = new(MinArity: 2, MaxArity: 2),
    };

    /// <summary>All supported names, for diagnostics — never hardcoded at the use site.</summary>
    internal static string SupportedNames { get; } = string.Join(", ", Signatures.Keys.Order(StringComparer.Ordinal));

    internal static bool TryGet(string name, out FunctionSignature signature) => Signatures.TryGetValue(name, out signature);

    /// <summary>The arity bounds the type checker enforces for each function.</summary>
    internal readonly record struct FunctionSignature(int MinArity, int MaxArity)
    {
        /// <summary>
        /// Both bounds are inclusive: for ROUND, 2 and 3 pass and 4 does not.
        /// </summary>
        internal bool Accepts(int count) => count >= MinArity && count <= MaxArity;

        /// <summary>
        /// Examples: (1,1) gives "1", (1,int.MaxValue) gives "at least 1", (2,3) gives "2 to 3".
        /// </summary>
        internal string Describe() => MinArity == MaxArity
            ? $"{MinArity}"
            : MaxArity == int.MaxValue
                ? $"at least {MinArity}"
                : $"{MinArity} to {MaxArity}";
    }
}
