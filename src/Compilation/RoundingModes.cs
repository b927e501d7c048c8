namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// The rounding modes the engine guarantees, stated in formula source so every
/// rounding step is self-documenting and what-if explanations can show which
/// convention was applied.
/// </summary>
internal static class RoundingModes
{
    /// <summary>Halves round away from zero.</summary>
    internal const string HalfAwayFromZero = "HALF_AWAY_FROM_ZERO";

    /// <summary>
    /// No summary is stated for this mode in source; its behaviour is set wherever the mode is
    /// applied.
    /// </summary>
    internal const string AwayFromZero = "AWAY_FROM_ZERO";

    /// <summary>
    /// Listed for error messages; must be kept in step with IsKnown when a mode is added.
    /// </summary>
    internal const string Supported = $"{AwayFromZero}, {HalfAwayFromZero}";

    /// <summary>
    /// Ordinal, case-sensitive match, so lowercase mode names are not recognised.
    /// </summary>
    internal static bool IsKnown(string mode) => string.Equals(mode, HalfAwayFromZero, StringComparison.Ordinal) ||
        string.Equals(mode, AwayFromZero, StringComparison.Ordinal);
}
