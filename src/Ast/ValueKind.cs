namespace Cydano.FormulaEngine.Ast;

/// <summary>
/// Lightweight value-kind tagging used to describe the type of a formula
/// value or parameter.
/// </summary>
public enum ValueKind
{
    /// <summary>
    /// Any is the first member, so it is the default value of this enum.
    /// </summary>
    Any,
    Number,
    Money,
    Percent,
    Rate,
    Days,
    Hours,
    Count,
    Date,
    Boolean,
    Text,
    Months,
    Year,
}
