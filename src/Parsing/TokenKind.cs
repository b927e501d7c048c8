/*
 * Same token kinds as ExcelTokenKind but without Percent: literals, identifiers, operators,
 * grouping, booleans and EndOfInput.
 */
namespace Cydano.FormulaEngine.Parsing;

internal enum TokenKind
{
    Number,
    Text,
    Identifier,
    Plus,
    Minus,
    Star,
    Slash,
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
