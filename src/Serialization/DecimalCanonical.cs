using System.Globalization;

namespace Cydano.FormulaEngine.Serialization;

/// <summary>
/// The one canonical form of a decimal: no trailing zeros in its scale, a plain zero for every
/// zero, and invariant text without exponent or group separators. Literals, hashes and printed
/// formulas all go through it, so equal numbers look the same everywhere.
/// </summary>
public static class DecimalCanonical
{
    /// <summary>The same value with its trailing zeros dropped; any zero, negative or scaled, is 0.</summary>
    public static decimal Normalize(decimal value)
    {
        // Comparing with zero ignores sign and scale, so -0 and 0.00 both come out as plain 0.
        if (value == 0m)
        {
            return 0m;
        }

        // A trailing zero is one that rounding away leaves the value unchanged.
        var scale = value.Scale;
        while (scale > 0 && decimal.Round(value, scale - 1) == value)
        {
            value = decimal.Round(value, --scale);
        }

        return value;
    }

    /// <summary>Invariant text of the normalized value, for example 7.5, -0.25 or 0.</summary>
    public static string Format(decimal value) =>
        Normalize(value).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads digits with an optional sign and decimal point in the invariant culture; false when
    /// the text is not such a number or lies outside decimal's range.
    /// </summary>
    public static bool TryParse(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value);
}
