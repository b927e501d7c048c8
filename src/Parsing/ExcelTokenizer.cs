using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Serialization;
using static Cydano.FormulaEngine.Parsing.ExcelTokenKind;

namespace Cydano.FormulaEngine.Parsing;

/// <summary>
/// The Excel reader's lexical analysis: turns worksheet formula text into <see cref="ExcelToken"/>
/// records. This class only knows how to read the characters; the grammar lives with its caller.
/// </summary>
internal static class ExcelTokenizer
{
    /// <summary>
    /// Tokenizes Excel formula text. Whitespace separates tokens, failures raise
    /// <see cref="FormulaParseException"/> carrying the source position, and the input always ends with a
    /// single <see cref="ExcelTokenKind.EndOfInput"/> token. Unsupported constructs are refused with
    /// explanations instead of being mis-tokenized.
    /// </summary>
    internal static List<ExcelToken> Tokenize(string text)
    {
        var tokens = new List<ExcelToken>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];

            if (c is ' ' or '\t' or '\r' or '\n')
            {
                // Whitespace separates tokens and carries no meaning. Other spacing characters (NBSP,
                // vertical tab, form feed) are deliberately NOT whitespace: they fall through and are
                // refused as unsupported, never folded into an ordinary space.
                i++;
            }
            else if (char.IsAsciiDigit(c))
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

        tokens.Add(new ExcelToken(ExcelTokenKind.EndOfInput, string.Empty, text.Length));
        return tokens;
    }

    /// <summary>
    /// Reads an unsigned integer or decimal literal - the surface the canonical number shape allows. The
    /// digits are a decimal literal's exact source form, so a number that does not survive the decimal
    /// shape's exact representation rule (at most 28 fractional digits, 29 significant digits) is
    /// refused at its own position, and exponent notation or a second point are refused as the
    /// unsupported forms they are.
    /// </summary>
    private static ExcelToken ReadNumber(string text, ref int i)
    {
        // A number never carries a sign here; a leading '-' is its own Minus token, so only
        // unsigned digits reach this reader.
        var start = i;
        while (i < text.Length && char.IsAsciiDigit(text[i]))
        {
            i++;
        }

        // A point is only taken after at least one digit, so ".5" never reaches this method and is
        // refused by the operator reader instead.
        if (i < text.Length && text[i] == '.')
        {
            i++;
            // A trailing point such as "3." is refused rather than read as 3, so every literal
            // written has a digit on each side of its point.
            if (i >= text.Length || !char.IsAsciiDigit(text[i]))
            {
                throw new FormulaParseException(
                    $"Expected a digit after the decimal point at position {i}; write the fraction in full.",
                    i);
            }

            while (i < text.Length && char.IsAsciiDigit(text[i]))
            {
                i++;
            }
        }

        // Without this check "1e5" would end the number at 'e' and start an identifier, yielding
        // two tokens instead of a refusal.
        if (i < text.Length && text[i] is 'E' or 'e')
        {
            throw new FormulaParseException(
                $"Exponent notation is not supported at position {i}; write the number out in full.", i);
        }

        // A letter straight after the digits, as in "12abc", would otherwise become a number
        // followed by an identifier.
        if (i < text.Length && (char.IsAsciiLetter(text[i]) || text[i] == '_'))
        {
            throw new FormulaParseException($"Unexpected character '{text[i]}' in number at position {i}.", i);
        }

        // Reached only after a fraction was read, so "1.2.3" is refused at the second point,
        // position 3.
        if (i < text.Length && text[i] == '.')
        {
            throw new FormulaParseException($"A number carries one decimal point at position {i}.", i);
        }

        var digits = text[start..i];
        // The exactness check runs before the token is built, so the parser never sees digits that
        // decimal parsing would round.
        RequireExactLiteral(digits, start);
        return new ExcelToken(Number, digits, start);
    }

    /// <summary>
    /// The decimal shape's own exact-representation gate, enforced at the number's position. The checked
    /// builder refuses rounding, so this toolkit reuses it directly instead of approximating the rule.
    /// </summary>
    private static void RequireExactLiteral(string digits, int position)
    {
        // Round-trip test: the digits parse, then print back in canonical form, and must equal the
        // source with only redundant zeros removed. For example "007.50" canonicalizes to "7.5";
        // digits past decimal precision would print rounded and fail the comparison.
        if (!DecimalCanonical.TryParse(digits, out var parsed)
            || !string.Equals(DecimalCanonical.Format(parsed), Canonicalize(digits), StringComparison.Ordinal))
        {
            throw new FormulaParseException(
                $"Number '{digits}' at position {position} is not exactly representable as a decimal; "
                    + "round it to at most 28 decimal places and 29 significant digits.",
                position);
        }
    }

    /// <summary>
    /// The digits with redundant integer zeros (leading) and decimal zeros (trailing) removed: what the
    /// decimal shape would print if the source number was written canonically, and therefore what
    /// <see cref="RequireExactLiteral"/> compares the canonical form to.
    /// </summary>
    private static string Canonicalize(string digits)
    {
        var literal = digits.AsSpan();
        var point = literal.IndexOf('.');
        // Leading zeros carry no value, so "007" keeps "7"; an all-zero whole part becomes empty
        // and is restored below.
        var whole = (point < 0 ? literal : literal[..point]).TrimStart('0');
        // Only the fraction loses trailing zeros, so "1.500" keeps "5" and "2.000" keeps none.
        var fraction = point < 0 ? [] : literal[(point + 1)..].TrimEnd('0');

        // All zeros in every spelling ("0", "000", "0.00") share the single canonical form "0".
        if (whole.IsEmpty && fraction.IsEmpty)
        {
            return "0";
        }

        var builder = new System.Text.StringBuilder();
        // A pure fraction still gets one leading zero: "00.25" becomes "0.25".
        if (whole.IsEmpty)
        {
            builder.Append('0');
        }
        else
        {
            builder.Append(whole);
        }

        if (!fraction.IsEmpty)
        {
            builder.Append('.').Append(fraction);
        }

        return builder.ToString();
    }

    /// <summary>
    /// An unquoted run of identifier characters. The keywords <c>and</c>, <c>or</c>, <c>not</c>,
    /// <c>true</c>, <c>false</c> are compared case-insensitively (Excel accepts any case); every other
    /// run is an identifier token, and casing inside a name survives verbatim. A dotted run is refused
    /// rather than tokenized as two pieces.
    /// </summary>
    private static ExcelToken ReadIdentifierOrKeyword(string text, ref int i)
    {
        var start = i;
        while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] == '_'))
        {
            i++;
        }

        // Stopping at the dot would leave "a.b" as an identifier, an unexpected '.', and another
        // identifier; refusing here reports the dotted name at its dot.
        if (i < text.Length && text[i] == '.')
        {
            throw new FormulaParseException(
                $"Dotted names are not supported at position {i}; "
                    + "read the value with POLICY(\"key\") or declare a host alias.",
                i);
        }

        var run = text[start..i];
        // Only the keyword match ignores case; the identifier token keeps the run exactly as
        // written.
        var kind = run.ToUpperInvariant() switch
        {
            "AND" => ExcelTokenKind.And,
            "OR" => ExcelTokenKind.Or,
            "NOT" => ExcelTokenKind.Not,
            "TRUE" => ExcelTokenKind.True,
            "FALSE" => ExcelTokenKind.False,
            _ => ExcelTokenKind.Identifier,
        };
        return new ExcelToken(kind, run, start);
    }

    /// <summary>
    /// A double-quoted text literal. <c>""</c> is an escaped quote inside the literal; an unterminated
    /// literal is refused.
    /// </summary>
    private static ExcelToken ReadText(string text, ref int i)
    {
        var start = i;
        i++; // opening quote
        var value = new System.Text.StringBuilder();
        while (i < text.Length)
        {
            if (text[i] == '"')
            {
                // A doubled quote inside the literal is one quote character and does not close it,
                // so "a""b" holds a"b.
                if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    value.Append('"');
                    i += 2;
                }
                else
                {
                    i++; // closing quote
                    // The token position is the opening quote, not the first content character,
                    // and the text is the decoded content without the quotes.
                    return new ExcelToken(Text, value.ToString(), start);
                }
            }
            else
            {
                value.Append(text[i]);
                i++;
            }
        }

        // Reported at the opening quote, since input ran out before any closing quote.
        throw new FormulaParseException($"Unterminated text literal starting at position {start}.", start);
    }

    /// <summary>
    /// A single- or two-character operator or piece of punctuation. Excel comparison spellings
    /// (<c>=</c>, <c>&lt;&gt;</c>) are the surface the engine tokenizer already understands; the
    /// operators it does not have — power (<c>^</c>), text concatenation (<c>&amp;</c>), ranges
    /// (<c>:</c>), absolute-reference dollars and sheet-qualified references (<c>!</c>) — are refused
    /// with an explanation rather than mis-tokenized.
    /// </summary>
    private static ExcelToken ReadOperator(string text, ref int i)
    {
        var start = i;
        var c = text[i];
        switch (c)
        {
            case '+': i++; return new ExcelToken(Plus, "+", start);
            case '-': i++; return new ExcelToken(Minus, "-", start);
            case '*': i++; return new ExcelToken(Star, "*", start);
            case '/': i++; return new ExcelToken(Slash, "/", start);
            case '%': i++; return new ExcelToken(Percent, "%", start);
            case '(': i++; return new ExcelToken(LeftParen, "(", start);
            case ')': i++; return new ExcelToken(RightParen, ")", start);
            case ',': i++; return new ExcelToken(Comma, ",", start);
            case '=':
                // The doubled form is refused before a single '=' is consumed, so the error
                // position points at the first '='.
                if (i + 1 < text.Length && text[i + 1] == '=')
                {
                    // Excel compares with a single '='; the doubled spelling is refused at the double,
                    // not consumed as one.
                    throw new FormulaParseException(
                        $"'==' is not an Excel comparison at position {start}; "
                            + "use '=' to compare and '<>' to differ.",
                        start);
                }

                i++;
                return new ExcelToken(Equal, "=", start);
            case '<':
                // Two-character spellings are tested before the single '<', so "<=" and "<>" never
                // split into two tokens.
                if (i + 1 < text.Length && text[i + 1] == '=')
                {
                    i += 2;
                    return new ExcelToken(LessThanOrEqual, "<=", start);
                }

                if (i + 1 < text.Length && text[i + 1] == '>')
                {
                    i += 2;
                    return new ExcelToken(NotEqual, "<>", start);
                }

                i++;
                return new ExcelToken(LessThan, "<", start);
            case '>':
                if (i + 1 < text.Length && text[i + 1] == '=')
                {
                    i += 2;
                    return new ExcelToken(GreaterThanOrEqual, ">=", start);
                }

                i++;
                return new ExcelToken(GreaterThan, ">", start);
            // '!' is never a token: with '=' after it, it is the wrong inequality spelling; alone,
            // it is a sheet separator. Both throw.
            case '!':
                if (i + 1 < text.Length && text[i + 1] == '=')
                {
                    throw new FormulaParseException(
                        $"'!=' is not an Excel comparison at position {start}; use '<>'.",
                        start);
                }

                // '!' alone is Excel's sheet separator.
                throw new FormulaParseException(
                    $"Sheet references are not supported at position {start}; "
                        + "import the cell as a name before parsing.",
                    start);
            default:
                // Every character not handled above, including NBSP and other spacing characters
                // excluded from whitespace, ends here and is refused.
                throw new FormulaParseException(Refusal(c, start), start);
        }
    }

    /// <summary>
    /// Explains why a character cannot appear at its position, grouped by the author's repair rather
    /// than listed one per character.
    /// </summary>
    private static string Refusal(char c, int position)
    {
        return c switch
        {
            '^' => $"The power operator '^' is not supported at position {position}; "
                + "the engine has no exponentiation.",
            '&' => $"Text concatenation '&' is not supported at position {position}; "
                + "a formula result is a value, not display text.",
            ':' => $"Cell ranges are not supported at position {position}; "
                + "express the lookup as a registry read (SLAB or POLICY).",
            '$' => $"Absolute cell references are not supported at position {position}; "
                + "import the cell as a name before parsing.",
            '\'' => $"Quoted sheet names are not supported at position {position}; "
                + "import the cell as a name before parsing.",
            '[' or ']' => $"Structured references and bracketed labels are not supported at position "
                + $"{position}; use the name itself.",
            '@' => $"The intersection operator '@' is not supported at position {position}.",
            '{' or '}' => $"Array constants are not supported at position {position}.",
            '#' => $"Error literals are not supported at position {position}; "
                + "the engine has no error value — a missing input is a failure, never a default.",
            ';' => $"'{c}' does not separate arguments at position {position}; use ','.",
            '.' => $"Unexpected '.' at position {position}; write a leading digit (0.5) and no dotted names.",
            '\u00A0' => $"Unexpected non-breaking space at position {position}; "
                + "replace it with an ordinary space.",
            _ => $"Unexpected character '{c}' at position {position}.",
        };
    }
}

/// <summary>
/// A named function of an Excel workbook together with its parsed expression.
/// </summary>
/// <param name="Name">The function's name.</param>
/// <param name="Expression">The function's expression tree.</param>
public sealed record ExcelWorkbookFunction(string Name, FormulaNode Expression);
