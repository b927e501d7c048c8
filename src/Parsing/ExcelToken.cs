/*
 * A lexed token pairs its kind with its text and position.
 */
namespace Cydano.FormulaEngine.Parsing;

internal readonly record struct ExcelToken(ExcelTokenKind Kind, string Text, int Position);
