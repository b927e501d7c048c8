using System.Globalization;
using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Parsing;
/// <summary>
/// Raised when formula text is not valid grammar. Evaluation failures are recorded as diagnostics by
/// the policy evaluator and never travel as exceptions; this type is reserved for the one place an
/// exception belongs, which is handing malformed text to the parser itself.
/// </summary>
public sealed class FormulaParseException : Exception
{
    public FormulaParseException(string message, int position)
        : base(message)
    {
        Position = position;
    }

    /// <summary>Character offset in the formula text where the grammar broke down.</summary>
    public int Position { get; }
}

/// <summary>
/// Recursive-descent parser for the formula language. The grammar itself is specified in
/// <c>docs/FORMULA-LANGUAGE.md</c>; this type turns text into an evaluable
/// <see cref="FormulaNode"/> tree and says nothing about how that tree is executed.
/// </summary>
public static class FormulaParser
{
    /// <summary>
    /// Parses complete canonical formula text into an evaluable tree.
    /// </summary>
    /// <exception cref="ArgumentException">The text is empty or whitespace.</exception>
    /// <exception cref="FormulaParseException">The text is not valid grammar.</exception>
    public static FormulaNode Parse(string text)
    {
        // Empty or whitespace-only text is an argument error rather than a FormulaParseException,
        // so that exception only ever describes grammar.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        return new Parser(Tokenizer.Tokenize(text)).ParseFormula();
    }

    /// <summary>
    /// Recursive-descent parser that produces an evaluable <see cref="FormulaNode"/> directly: grouping
    /// adds no node, unary minus on a literal constant-folds, and comparisons are singular. Layering from
    /// loosest to tightest: OR, AND, NOT, a single comparison, additive, multiplicative, unary minus, so
    /// <c>NOT a = b</c> is <c>NOT (a = b)</c>.
    /// </summary>
    private sealed class Parser
    {
        /// <summary>
        /// Caps the recursion through parentheses, nested NOT and repeated unary minus, so deep
        /// input fails as a parse error instead of exhausting the stack.
        /// </summary>
        private const int MaxDepth = 200;

        private readonly List<Token> _tokens;
        private int _index;
        private int _depth;

        internal Parser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        private Token Current => _tokens[_index];

        internal FormulaNode ParseFormula()
        {
            var node = ParseExpression();
            // Requires the whole token list to be used; "1 2" parses "1" and then fails on "2"
            // here.
            if (Current.Kind != TokenKind.EndOfInput)
            {
                throw Error($"Unexpected {Describe(Current)} after the end of the formula", Current.Position);
            }

            return node;
        }

        private FormulaNode ParseExpression()
        {
            EnterRecursion();
            try
            {
                return ParseOr();
            }
            finally
            {
                // The depth drops in finally so that a caught failure cannot leave the counter
                // raised.
                _depth--;
            }
        }

        private FormulaNode ParseOr()
        {
            var left = ParseAnd();
            while (Current.Kind == TokenKind.Or)
            {
                Advance();
                left = new BinaryNode(BinaryOperator.Or, left, ParseAnd());
            }

            return left;
        }

        private FormulaNode ParseAnd()
        {
            var left = ParseNot();
            while (Current.Kind == TokenKind.And)
            {
                Advance();
                left = new BinaryNode(BinaryOperator.And, left, ParseNot());
            }

            return left;
        }

        private FormulaNode ParseNot()
        {
            if (Current.Kind != TokenKind.Not)
            {
                return ParseComparison();
            }

            Advance();
            // NOT recurses to itself without passing through ParseExpression, so a run such as
            // "NOT NOT NOT x" must count depth here.
            EnterRecursion();
            try
            {
                return new UnaryNode(UnaryOperator.Not, ParseNot());
            }
            finally
            {
                _depth--;
            }
        }

        /// <summary>
        /// One comparison, no chaining: <c>a = b = c</c> would have to be either
        /// <c>(a = b) = c</c> (a boolean compared with a number, which this language refuses) or
        /// <c>a = (b = c)</c> (almost never intended), so the second comparison is refused with the
        /// spelling that states the intent.
        /// </summary>
        private FormulaNode ParseComparison()
        {
            var left = ParseAdditive();
            var kind = Current.Kind;
            var op = ComparisonOperator(kind);
            if (op is null)
            {
                return left;
            }

            Advance();
            var right = ParseAdditive();
            // A second comparison operator straight after the right operand means a chain such as
            // "a < b < c", refused at the second operator.
            if (ComparisonOperator(Current.Kind) is not null)
            {
                throw Error("Comparisons cannot be chained; combine them with AND", Current.Position);
            }

            return new BinaryNode(op.Value, left, right);
        }

        private FormulaNode ParseAdditive()
        {
            var left = ParseMultiplicative();
            // The loop makes the operator left-associative: "a - b - c" is (a - b) - c.
            while (Current.Kind is TokenKind.Plus or TokenKind.Minus)
            {
                var op = Current.Kind == TokenKind.Plus ? BinaryOperator.Add : BinaryOperator.Subtract;
                Advance();
                left = new BinaryNode(op, left, ParseMultiplicative());
            }

            return left;
        }

        private FormulaNode ParseMultiplicative()
        {
            var left = ParseUnary();
            while (Current.Kind is TokenKind.Star or TokenKind.Slash)
            {
                var op = Current.Kind == TokenKind.Star ? BinaryOperator.Multiply : BinaryOperator.Divide;
                Advance();
                left = new BinaryNode(op, left, ParseUnary());
            }

            return left;
        }

        private FormulaNode ParseUnary()
        {
            if (Current.Kind != TokenKind.Minus)
            {
                return ParsePrimary();
            }

            Advance();
            // Unary minus recurses on itself, so a long run of '-' is counted against the depth
            // limit as well.
            EnterRecursion();
            try
            {
                var operand = ParseUnary();
                // A literal's negation is a constant.
                return operand is NumberNode literal
                    ? new NumberNode(-literal.Value)
                    : new UnaryNode(UnaryOperator.Negate, operand);
            }
            finally
            {
                _depth--;
            }
        }

        private FormulaNode ParsePrimary()
        {
            var token = Current;
            switch (token.Kind)
            {
                case TokenKind.Number:
                    Advance();
                    return new NumberNode(ParseDecimal(token));

                case TokenKind.Text:
                    Advance();
                    return new TextNode(token.Text);

                case TokenKind.True:
                    Advance();
                    return new BooleanNode(true);

                case TokenKind.False:
                    Advance();
                    return new BooleanNode(false);

                case TokenKind.Identifier:
                    Advance();
                    // An identifier followed directly by '(' is a call; anything else makes it a
                    // reference.
                    return Current.Kind == TokenKind.LeftParen
                        ? ParseFunctionCall(token)
                        : new ReferenceNode(token.Text);

                case TokenKind.LeftParen:
                    Advance();
                    // The inner expression is returned without any grouping node, so parentheses
                    // only change tree shape.
                    var inner = ParseExpression();
                    Expect(TokenKind.RightParen, "')'");
                    return inner;

                default:
                    throw Error($"Expected a value, reference, function call or '(' but found {Describe(token)}",
                        token.Position);
            }
        }

        private FormulaNode ParseFunctionCall(Token name)
        {
            // Only called when Current is '(', which ParsePrimary has already checked.
            Advance(); // consume '('
            var arguments = new List<FormulaNode>();
            // An empty list "()" gives a call with no arguments; a trailing comma fails in
            // ParseExpression on ')'.
            if (Current.Kind != TokenKind.RightParen)
            {
                arguments.Add(ParseExpression());
                while (Current.Kind == TokenKind.Comma)
                {
                    Advance();
                    arguments.Add(ParseExpression());
                }
            }

            Expect(TokenKind.RightParen, "')'");
            return new FunctionNode(name.Text, arguments);
        }

        private static decimal ParseDecimal(Token token)
        {
            try
            {
                // Only a decimal point is allowed: no sign, exponent or thousands separators, and
                // the invariant culture makes '.' the separator whatever the machine locale.
                return decimal.Parse(token.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                throw new FormulaParseException(
                    $"Number '{token.Text}' is outside the supported decimal range at position {token.Position}.",
                    token.Position);
            }
        }

        /// <summary>The binary operator a comparison token spells, or <see langword="null"/> for any other token.</summary>
        private static BinaryOperator? ComparisonOperator(TokenKind kind) => kind switch
        {
            TokenKind.Equal => BinaryOperator.Equal,
            TokenKind.NotEqual => BinaryOperator.NotEqual,
            TokenKind.GreaterThan => BinaryOperator.GreaterThan,
            TokenKind.GreaterThanOrEqual => BinaryOperator.GreaterThanOrEqual,
            TokenKind.LessThan => BinaryOperator.LessThan,
            TokenKind.LessThanOrEqual => BinaryOperator.LessThanOrEqual,
            _ => null,
        };

        private void Advance()
        {
            // Never moves past EndOfInput in valid use, since every loop and Expect stop there
            // first.
            _index++;
        }

        private void Expect(TokenKind kind, string description)
        {
            if (Current.Kind != kind)
            {
                throw Error($"Expected {description} but found {Describe(Current)}", Current.Position);
            }

            Advance();
        }

        private void EnterRecursion()
        {
            _depth++;
            // The check comes after the increment, so the limit allows depth MaxDepth and fails at
            // MaxDepth + 1.
            if (_depth > MaxDepth)
            {
                throw Error("Formula is nested too deeply", Current.Position);
            }
        }

        private static string Describe(Token token) => token.Kind switch
        {
            TokenKind.EndOfInput => "the end of the formula",
            TokenKind.Text => $"text \"{token.Text}\"",
            _ => $"'{token.Text}'",
        };

        private static FormulaParseException Error(string message, int position)
        {
            return new FormulaParseException($"{message} at position {position}.", position);
        }
    }
}
