/*
 * Scans formula text once from left to right, picking a reader from the current character; each
 * reader consumes one token and advances the shared index by reference. Whitespace between tokens
 * is skipped, and each token keeps its start position so later errors can point into the source. A
 * successful scan ends with an EndOfInput token at the text length, even for empty input. Any
 * malformed lexeme throws FormulaParseException instead of producing an error token.
 */
namespace Cydano.FormulaEngine.Parsing;

/// <summary>Converts formula source into tokens, ending with <see cref="TokenKind.EndOfInput"/>.</summary>
internal static class Tokenizer
{
    internal static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        var i = 0;

        while (i < text.Length)
        {
            var c = text[i];
            // Only these four characters count as whitespace; any other whitespace character falls
            // through to ReadOperator and throws.
            if (c is ' ' or '\t' or '\r' or '\n') { i++; continue; }

            // A number must start with a digit, so ".5" reaches ReadOperator and throws. A leading
            // minus becomes its own Minus token.
            if (char.IsAsciiDigit(c))
            {
                tokens.Add(ReadNumber(text, ref i));
            }
            else if (char.IsAsciiLetter(c) || c == '_')
            {
                tokens.Add(ReadIdentifierOrKeyword(text, ref i));
            }
            else if (c == '"')
            {
                tokens.Add(ReadText(text, ref i));
            }
            else
            {
                tokens.Add(ReadOperator(text, ref i));
            }
        }

        tokens.Add(new Token(TokenKind.EndOfInput, string.Empty, text.Length));
        return tokens;
    }

    private static Token ReadNumber(string text, ref int i)
    {
        var start = i;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        // The fraction is optional, but a dot needs a digit after it: "1.5" is read whole, while
        // "1." throws at the position after the dot.
        if (i < text.Length && text[i] == '.')
        {
            i++;
            if (i >= text.Length || !char.IsAsciiDigit(text[i]))
            {
                throw new FormulaParseException($"Expected a digit after the decimal point at position {i}.", i);
            }
            while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        }
        // Input like "12abc" is rejected here rather than split into a number and an identifier.
        if (i < text.Length && (char.IsAsciiLetter(text[i]) || text[i] == '_'))
        {
            throw new FormulaParseException($"Unexpected character '{text[i]}' in number at position {i}.", i);
        }
        return new Token(TokenKind.Number, text[start..i], start);
    }

    private static Token ReadIdentifierOrKeyword(string text, ref int i)
    {
        var start = i;
        while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] == '_')) i++;
        var word = text[start..i];
        // Keywords match case-insensitively, so "and" and "And" both become And, while the token
        // keeps the spelling from the source.
        var kind = word.ToUpperInvariant() switch
        {
            "AND" => TokenKind.And,
            "OR" => TokenKind.Or,
            "NOT" => TokenKind.Not,
            "TRUE" => TokenKind.True,
            "FALSE" => TokenKind.False,
            _ => TokenKind.Identifier
        };
        return new Token(kind, word, start);
    }

    private static Token ReadText(string text, ref int i)
    {
        var start = i;
        i++; // opening quote
        var value = new System.Text.StringBuilder();
        while (i < text.Length)
        {
            // A doubled quote inside a literal stands for one quote character, so the source
            // "a""b" yields the value a"b. The token value excludes the outer quotes and its
            // position is the opening quote.
            if (text[i] != '"') { value.Append(text[i]); i++; continue; }

            if (i + 1 < text.Length && text[i + 1] == '"')
            {
                value.Append('"');
                i += 2;
                continue;
            }

            i++; // closing quote
            return new Token(TokenKind.Text, value.ToString(), start);
        }

        // Running out of text before a closing quote reports the position of the opening quote.
        throw new FormulaParseException($"Unterminated text literal starting at position {start}.", start);
    }

    private static Token ReadOperator(string text, ref int i)
    {
        var start = i;
        var c = text[i];
        switch (c)
        {
            case '+': i++; return new Token(TokenKind.Plus, "+", start);
            case '-': i++; return new Token(TokenKind.Minus, "-", start);
            case '*': i++; return new Token(TokenKind.Star, "*", start);
            case '/': i++; return new Token(TokenKind.Slash, "/", start);
            case '(': i++; return new Token(TokenKind.LeftParen, "(", start);
            case ')': i++; return new Token(TokenKind.RightParen, ")", start);
            case ',': i++; return new Token(TokenKind.Comma, ",", start);
            case '=':
            {
                // Both "=" and "==" become Equal; the token text keeps whichever spelling
                // appeared.
                var width = i + 1 < text.Length && text[i + 1] == '=' ? 2 : 1;
                i += width;
                return new Token(TokenKind.Equal, text[start..i], start);
            }
            case '<':
            {
                // "<>" here and "!=" below both produce NotEqual, so either spelling is accepted.
                if (i + 1 < text.Length && text[i + 1] == '=') { i += 2; return new Token(TokenKind.LessThanOrEqual, "<=", start); }
                if (i + 1 < text.Length && text[i + 1] == '>') { i += 2; return new Token(TokenKind.NotEqual, "<>", start); }
                i++; return new Token(TokenKind.LessThan, "<", start);
            }
            case '>':
            {
                if (i + 1 < text.Length && text[i + 1] == '=') { i += 2; return new Token(TokenKind.GreaterThanOrEqual, ">=", start); }
                i++; return new Token(TokenKind.GreaterThan, ">", start);
            }
            case '!':
            {
                if (i + 1 < text.Length && text[i + 1] == '=') { i += 2; return new Token(TokenKind.NotEqual, "!=", start); }
                throw new FormulaParseException($"Unexpected character '!' at position {start}; did you mean '!=' or '<>'?", start);
            }
            default:
                throw new FormulaParseException($"Unexpected character '{c}' at position {start}.", start);
        }
    }
}
