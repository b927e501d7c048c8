namespace Cydano.FormulaEngine.Parsing;

/// <summary>
/// One lexical token of the canonical formula grammar. The kinds, their texts and the grammar are
/// specified in <c>docs/FORMULA-LANGUAGE.md</c>: <see cref="TokenKind.Number"/> carries its digits as
/// written and <see cref="TokenKind.Text"/> carries the text's content with the escape decoded, so
/// tokenization does not re-interpret a literal.
/// </summary>
/// <param name="Position">Character offset in the formula text where the token starts.</param>
internal readonly record struct Token(TokenKind Kind, string Text, int Position);
