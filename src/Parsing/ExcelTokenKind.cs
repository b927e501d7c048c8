/*
 * Kinds of token in one formula syntax: literals, identifiers, operators, grouping, booleans and
 * EndOfInput.
 */
namespace Cydano.FormulaEngine.Parsing;

internal enum ExcelTokenKind
{
    Number,
    Text,
    Identifier,
    Plus,
    Minus,
    Star,
    Slash,
    /// <summary>
    /// Of the two token enums, only this one has Percent.
    /// </summary>
    Percent,
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    LeftParen,
    RightParen,
    Comma,
    And,
    Or,
    Not,
    True,
    False,
    EndOfInput,
}
