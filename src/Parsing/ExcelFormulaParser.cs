/*
 * Turns an Excel-style formula string into a FormulaNode tree by tokenizing it and running a
 * recursive-descent parser over the token list. Precedence climbs from a single non-chaining
 * comparison through additive and multiplicative chains, postfix percent and unary minus down to
 * literals, references, calls and parentheses. Each call is handed to ExcelCallLowering once its
 * arguments are parsed, so the returned tree can be shaped differently from the source text. A
 * depth counter bounds recursion while parsing, and a second iterative pass checks the finished
 * tree's depth against the same limit.
 */
using System.Globalization;
using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Parsing;

public static class ExcelFormulaParser
{
    public static FormulaNode Parse(string text)
    {
        // Null, empty and whitespace-only input is rejected before tokenizing.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        return new Parser(ExcelTokenizer.Tokenize(text)).ParseFormula();
    }

    private sealed class Parser
    {
        /// <summary>
        /// One limit serves both the recursion counter and the depth check on the finished tree.
        /// </summary>
        private const int MaxDepth = 200;

        private readonly List<ExcelToken> _tokens;
        private int _index;
        /// <summary>
        /// Counts the ParseExpression and unary-minus frames currently open.
        /// </summary>
        private int _depth;

        internal Parser(List<ExcelToken> tokens) => _tokens = tokens;

        /// <summary>
        /// Every Advance follows a check that the current token is some kind other than EndOfInput,
        /// so the index stays in range as long as the token list ends with an EndOfInput token.
        /// </summary>
        private ExcelToken Current => _tokens[_index];

        internal FormulaNode ParseFormula()
        {
            // A single leading '=' is skipped, so "=1+2" and "1+2" give the same tree; any later
            // '=' is parsed as a comparison.
            if (Current.Kind == ExcelTokenKind.Equal)
            {
                Advance();
            }

            var root = ParseExpression();

            if (Current.Kind != ExcelTokenKind.EndOfInput)
            {
                // For "a AND b" parsing stops after a with AND current, so the error suggests the
                // function form AND(a,b) instead of a generic message.
                throw Current.Kind is ExcelTokenKind.And or ExcelTokenKind.Or or ExcelTokenKind.Not
                    ? FunctionFormError(Current)
                    : Error("Unexpected " + Describe(Current) + " after the end of the formula", Current.Position);
            }

            // Runs after parsing because lowering a call can build a tree nested deeper than the
            // source text was.
            RequireDepth(root);

            return root;
        }

        private FormulaNode ParseExpression()
        {
            // Each top-level expression, parenthesised group and call argument passes here, adding
            // one level.
            EnterRecursion();
            try
            {
                return ParseComparison();
            }
            finally
            {
                _depth--;
            }
        }

        private FormulaNode ParseComparison()
        {
            var left = ParseAdditive();

            if (ComparisonOperator(Current.Kind) is { } op)
            {
                Advance();
                var right = ParseAdditive();

                // For "a<b<c" the second '<' is still current after a<b is built, so comparisons
                // never associate.
                if (ComparisonOperator(Current.Kind) != null)
                {
                    throw Error("Comparisons cannot be chained; write AND(a<b,b<c)", Current.Position);
                }

                return new BinaryNode(op, left, right);
            }

            return left;
        }

        private FormulaNode ParseAdditive()
        {
            var left = ParseMultiplicative();

            // Left-associative: "5-2-1" becomes (5-2)-1, which is 2.
            while (Current.Kind is ExcelTokenKind.Plus or ExcelTokenKind.Minus)
            {
                var op = Current.Kind == ExcelTokenKind.Plus ? BinaryOperator.Add : BinaryOperator.Subtract;
                Advance();
                left = new BinaryNode(op, left, ParseMultiplicative());
            }

            return left;
        }

        private FormulaNode ParseMultiplicative()
        {
            var left = ParsePercent();

            while (Current.Kind is ExcelTokenKind.Star or ExcelTokenKind.Slash)
            {
                var op = Current.Kind == ExcelTokenKind.Star ? BinaryOperator.Multiply : BinaryOperator.Divide;
                Advance();
                left = new BinaryNode(op, left, ParsePercent());
            }

            return left;
        }

        private FormulaNode ParsePercent()
        {
            // Percent binds tighter than '*' and looser than unary minus: "2*5%" is 2*PCT(5) and
            // "-5%" is PCT(-5).
            var operand = ParseUnary();

            if (Current.Kind != ExcelTokenKind.Percent)
            {
                return operand;
            }

            Advance();

            if (Current.Kind == ExcelTokenKind.Percent)
            {
                throw Error("'%%' is not a percent; write (x%)% if a percent of a percent is meant", Current.Position);
            }

            // Percent is expressed as a PCT function node built here directly, not through call
            // lowering.
            return new FunctionNode("PCT", [operand]);
        }

        private FormulaNode ParseUnary()
        {
            // Checked at every unary position, so "1++2" and "1*+2" are rejected as well as a
            // leading '+'.
            if (Current.Kind == ExcelTokenKind.Plus)
            {
                throw Error("A leading '+' is not supported; drop it", Current.Position);
            }

            if (Current.Kind != ExcelTokenKind.Minus)
            {
                return ParsePrimary();
            }

            Advance();
            // Counted separately because a run of minus signs recurses here without passing
            // through ParseExpression.
            EnterRecursion();
            try
            {
                var operand = ParseUnary();

                // A negated number literal is folded: "--3" yields NumberNode(-3) inside, then
                // NumberNode(3); any other operand gets a Negate node.
                return operand is NumberNode number
                    ? new NumberNode(-number.Value)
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
                case ExcelTokenKind.Number:
                    Advance();
                    return new NumberNode(ParseDecimal(token));

                case ExcelTokenKind.Text:
                    Advance();
                    return new TextNode(token.Text);

                case ExcelTokenKind.True:
                case ExcelTokenKind.False:
                    Advance();

                    // TRUE and FALSE are only literals; "TRUE()" is rejected with a hint to drop
                    // the parentheses.
                    if (Current.Kind == ExcelTokenKind.LeftParen)
                    {
                        throw Error("'" + token.Text + "()' is not supported; write " + token.Text.ToUpperInvariant(), Current.Position);
                    }

                    return new BooleanNode(token.Kind == ExcelTokenKind.True);

                case ExcelTokenKind.And:
                case ExcelTokenKind.Or:
                case ExcelTokenKind.Not:
                    Advance();

                    // AND, OR and NOT are accepted only in call form, so a bare AND here is an
                    // error.
                    if (Current.Kind != ExcelTokenKind.LeftParen)
                    {
                        throw FunctionFormError(token);
                    }

                    return ParseCall(token);

                case ExcelTokenKind.Identifier:
                    Advance();
                    // An identifier is a call only when '(' follows it directly; otherwise it
                    // becomes a reference holding the original spelling.
                    return Current.Kind == ExcelTokenKind.LeftParen
                        ? ParseCall(token)
                        : new ReferenceNode(token.Text);

                case ExcelTokenKind.LeftParen:
                    Advance();
                    var inner = ParseExpression();
                    Expect(ExcelTokenKind.RightParen, "')'");
                    return inner;

                default:
                    throw Error("Expected a value, reference, function call or '(' but found " + Describe(token), token.Position);
            }
        }

        private FormulaNode ParseCall(ExcelToken name)
        {
            // Upper-casing means "sum(" and "SUM(" reach lowering under the same name.
            var canonical = name.Text.ToUpperInvariant();
            Advance();

            var args = new List<FormulaNode>();

            // "F()" produces an empty argument list; at least one argument is parsed only when ')'
            // does not follow '(' at once.
            if (Current.Kind != ExcelTokenKind.RightParen)
            {
                args.Add(ParseArgument(canonical));
                while (Current.Kind == ExcelTokenKind.Comma)
                {
                    Advance();
                    args.Add(ParseArgument(canonical));
                }
            }

            Expect(ExcelTokenKind.RightParen, "')'");

            return ExcelCallLowering.Lower(canonical, args, name.Position);
        }

        private FormulaNode ParseArgument(string callName)
        {
            // Empty slots such as "F(,1)" or "IF(a,b,)" are rejected; IF gets its own wording
            // about the else value.
            if (Current.Kind is ExcelTokenKind.Comma or ExcelTokenKind.RightParen)
            {
                throw Error(
                    callName == "IF" ? "An empty argument is not a value; supply the else value" : "An empty argument is not a value; supply it",
                    Current.Position);
            }

            return ParseExpression();
        }

        /// <summary>
        /// Only digits and a '.' decimal point are accepted, in the invariant culture; a sign comes
        /// from unary minus, not from the token.
        /// </summary>
        private static decimal ParseDecimal(ExcelToken token) =>
            decimal.Parse(token.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

        private static BinaryOperator? ComparisonOperator(ExcelTokenKind kind) => kind switch
        {
            ExcelTokenKind.Equal => BinaryOperator.Equal,
            ExcelTokenKind.NotEqual => BinaryOperator.NotEqual,
            ExcelTokenKind.GreaterThan => BinaryOperator.GreaterThan,
            ExcelTokenKind.GreaterThanOrEqual => BinaryOperator.GreaterThanOrEqual,
            ExcelTokenKind.LessThan => BinaryOperator.LessThan,
            ExcelTokenKind.LessThanOrEqual => BinaryOperator.LessThanOrEqual,
            _ => null,
        };

        private void Advance() => _index++;

        private void Expect(ExcelTokenKind kind, string description)
        {
            // On a match the token is consumed; otherwise the error names what was wanted and what
            // was found.
            if (Current.Kind != kind)
            {
                throw Error("Expected " + description + " but found " + Describe(Current), Current.Position);
            }

            Advance();
        }

        private void EnterRecursion()
        {
            // The top-level expression is depth 1 and each '(' adds one, so 199 nested parentheses
            // parse and 200 throw.
            if (++_depth > MaxDepth)
            {
                throw Error("Formula is nested too deeply", Current.Position);
            }
        }

        private void RequireDepth(FormulaNode root)
        {
            // An explicit stack keeps this check from recursing over a deep tree; the root is
            // depth 1 and any node deeper than MaxDepth throws.
            var stack = new Stack<(FormulaNode Node, int Depth)>();
            stack.Push((root, 1));

            while (stack.Count > 0)
            {
                var (node, depth) = stack.Pop();

                if (depth > MaxDepth)
                {
                    // Reported at the last token's position.
                    throw Error("The lowered formula is nested too deeply; AND and OR chains count toward nesting", _tokens[^1].Position);
                }

                // Number, text, boolean and reference nodes match no case and push nothing, ending
                // that branch.
                switch (node)
                {
                    case UnaryNode unary:
                        stack.Push((unary.Operand, depth + 1));
                        break;
                    case BinaryNode binary:
                        stack.Push((binary.Left, depth + 1));
                        stack.Push((binary.Right, depth + 1));
                        break;
                    case FunctionNode function:
                        foreach (var argument in function.Arguments)
                        {
                            stack.Push((argument, depth + 1));
                        }

                        break;
                }
            }
        }

        private static FormulaParseException FunctionFormError(ExcelToken token)
        {
            var canonical = token.Text.ToUpperInvariant();
            // NOT is suggested with one argument and AND or OR with two, such as "OR(a,b)".
            var spelling = canonical == "NOT" ? "NOT(x)" : canonical + "(a,b)";

            return Error(canonical + " is a function in Excel syntax; write " + spelling, token.Position);
        }

        /// <summary>
        /// Text tokens are shown in double quotes, the end of input by a phrase, and every other
        /// token by its text in single quotes.
        /// </summary>
        private static string Describe(ExcelToken token) => token.Kind switch
        {
            ExcelTokenKind.Text => "text \"" + token.Text + "\"",
            ExcelTokenKind.EndOfInput => "the end of the formula",
            _ => "'" + token.Text + "'",
        };

        /// <summary>
        /// The position goes both into the message as " at position N." and onto the exception.
        /// </summary>
        private static FormulaParseException Error(string message, int position) =>
            new(message + " at position " + position + ".", position);
    }
}
