/*
 * Holds one computed value as a tagged struct: Kind says which private field is meaningful, and
 * each Of factory sets just that field and leaves the others at their defaults. The As accessors
 * return the field only when Kind matches and throw InvalidOperationException otherwise, so
 * callers check Kind or IsNumeric first. Equality and hashing combine Kind with all four fields,
 * which works because the unused fields stay at their defaults.
 */
using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Evaluation;

/// <summary>A typed value the evaluator computes, binds, and returns. This is a value type.</summary>
public readonly struct FormulaValue : IEquatable<FormulaValue>
{
    private readonly decimal _number;
    private readonly DateOnly _date;
    private readonly string? _text;
    private readonly bool _boolean;

    private FormulaValue(ValueKind kind, decimal number, bool boolean, DateOnly date, string? text)
    {
        Kind = kind;
        _number = number;
        _boolean = boolean;
        _date = date;
        _text = text;
    }

    public ValueKind Kind { get; }

    /// <summary><c>true</c> for <see cref="ValueKind.Number"/> and the constant-holding kinds (money, count, rate, year, month, day).</summary>
    public bool IsNumeric => Kind is ValueKind.Number or ValueKind.Money or ValueKind.Count
        or ValueKind.Rate or ValueKind.Year or ValueKind.Months or ValueKind.Days;

    /// <summary>
    /// The candidate is built first and then checked with IsNumeric, so the list of numeric kinds
    /// lives in one place. For example, Of(5m, ValueKind.Money) succeeds, while Of(5m,
    /// ValueKind.Date) throws ArgumentException.
    /// </summary>
    public static FormulaValue Of(decimal value, ValueKind kind = ValueKind.Number)
    {
        var candidate = new FormulaValue(kind, value, boolean: false, date: default, text: null);
        if (!candidate.IsNumeric)
        {
            throw new ArgumentException($"{kind} is not a numeric value kind.", nameof(kind));
        }

        return candidate;
    }

    public static FormulaValue Of(bool value) => new(ValueKind.Boolean, 0m, value, default, null);

    public static FormulaValue Of(DateOnly value) => new(ValueKind.Date, 0m, boolean: false, value, null);

    public static FormulaValue Of(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new FormulaValue(ValueKind.Text, 0m, boolean: false, date: default, value);
    }

    public decimal AsDecimal() => IsNumeric
        ? _number
        : throw new InvalidOperationException($"Value of kind {Kind} is not numeric.");

    public bool AsBoolean() => Kind is ValueKind.Boolean
        ? _boolean
        : throw new InvalidOperationException($"Value of kind {Kind} is not a boolean.");

    public DateOnly AsDate() => Kind is ValueKind.Date
        ? _date
        : throw new InvalidOperationException($"Value of kind {Kind} is not a date.");

    /// <summary>
    /// The null-forgiving read holds for Text values built through Of(string), because that factory
    /// rejects null.
    /// </summary>
    public string AsText() => Kind is ValueKind.Text
        ? _text!
        : throw new InvalidOperationException($"Value of kind {Kind} is not text.");

    /// <summary>
    /// Kind takes part in equality, so a Money 5 and a Number 5 are unequal. Text compares
    /// ordinally, so "a" and "A" differ.
    /// </summary>
    public bool Equals(FormulaValue other) =>
        Kind == other.Kind && _number == other._number && _boolean == other._boolean
        && _date == other._date && string.Equals(_text, other._text, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is FormulaValue other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Kind, _number, _boolean, _date, _text);

    public static bool operator ==(FormulaValue left, FormulaValue right) => left.Equals(right);

    public static bool operator !=(FormulaValue left, FormulaValue right) => !left.Equals(right);

    /// <summary>
    /// Output uses invariant formatting, with dates as yyyy-MM-dd and numeric kinds tagged with
    /// their kind; for example, Of(12.5m, ValueKind.Rate) prints "12.5 (Rate)".
    /// </summary>
    public override string ToString() => Kind switch
    {
        ValueKind.Boolean => _boolean ? "true" : "false",
        ValueKind.Date => FormattableString.Invariant($"{_date:yyyy-MM-dd}"),
        ValueKind.Text => _text!,
        ValueKind.Any => "(unset)",
        _ => FormattableString.Invariant($"{_number} ({Kind})"),
    };
}
