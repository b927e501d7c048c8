using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Evaluation;
using Cydano.FormulaEngine.Parsing;

namespace Cydano.FormulaEngine.Export;

/// <summary>
/// Lowers a source formula to Excel-faithful SOURCE, binding its resolved reference definitions.
/// </summary>
public static class ExcelFormulaProjector
{
    /// <summary>Lower <paramref name="source"/> against the registered definitions in <paramref name="context"/>.</summary>
    /// <param name="externalExpression">
    /// Host callback supplying the mapped expression for a mapped reference, e.g.
    /// (<c>"WAGE"</c>, <c>"CONF_001.IKTIZL_UCRETI"</c>) maps to <c>'EA'.AWAGE</c>. Null means every mapped reference is
    /// refused — never guessed.
    /// </param>
    public static FormulaNode Project(
        FormulaNode source,
        EvaluationContext context,
        Func<string, string, FormulaNode>? externalExpression = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(context);
        // The CLR projector relies on the evaluator's shape and type guarantees; an unresolved one is the loud error.
        _ = FormulaCompiler.Compile(source);
        return new Projection(context, externalExpression).Visit(source, "root");
    }

    private sealed class Projection(EvaluationContext context, Func<string, string, FormulaNode>? externalExpression)
    {
        private int _depth;

        internal FormulaNode Visit(FormulaNode node, string path)
        {
            // The depth counter limits nesting to 150 and turns deeper input into a refusal rather
            // than a stack overflow; the finally block restores it on every exit, including
            // exceptions.
            if (++_depth > 150)
            {
                throw Refuse("Formula is nested too deeply to project", path);
            }

            try
            {
                return node switch
                {
                    NumberNode or BooleanNode or TextNode or ReferenceNode => node,
                    UnaryNode unary => new UnaryNode(unary.Operator, Visit(unary.Operand, path + ".operand")),
                    BinaryNode binary => Binary(binary, path),
                    FunctionNode function => Function(function, path),
                    _ => throw Refuse("Bind all parameter slots before exporting", path),
                };
            }
            finally
            {
                _depth--;
            }
        }

        private FormulaNode Binary(BinaryNode node, string path)
        {
            var left = Visit(node.Left, path + ".left");
            // A literal false on the left of AND, or true on the left of OR, settles the result,
            // so the right side is never visited, and errors or refusals inside it never arise.
            if (left is BooleanNode known && (
                    node.Operator == BinaryOperator.And && !known.Value ||
                    node.Operator == BinaryOperator.Or && known.Value))
            {
                // The evaluator never looks at the right operand, so neither does the output.
                return left;
            }

            var right = Visit(node.Right, path + ".right");
            // Both sides are literals here, so the operation is evaluated now and its result, or
            // an Excel error, replaces the expression.
            if (left is NumberNode or BooleanNode or TextNode && right is NumberNode or BooleanNode or TextNode)
            {
                // Folding is only sound because the compiler refused features Excel lacks: errors on these values
                // cannot arise, so the folded artifact and the CLR projection always agree.
                return Resolved(new BinaryNode(node.Operator, left, right));
            }

            return node.Operator switch
            {
                // The evaluator binds AND and OR boolean-only, so Excel must too: '=AND(x)' is #VALUE!.
                BinaryOperator.And => If(left, right, new BooleanNode(false)),
                BinaryOperator.Or => If(left, new BooleanNode(true), right),
                _ => new BinaryNode(node.Operator, left, right),
            };
        }

        private FormulaNode Function(FunctionNode node, string path)
        {
            // IF's condition decides which arm exists; only the evaluator-supplied arm is projected.
            if (node.Name == "IF")
            {
                var condition = Visit(node.Arguments[0], path + ".args[0]");
                if (condition is BooleanNode known)
                {
                    // Arguments[1] is the true arm and Arguments[2] the false arm; a known
                    // condition projects only the chosen arm.
                    var arm = known.Value ? 1 : 2;
                    return Visit(node.Arguments[arm], $"{path}.args[{arm}]");
                }

                return If(condition, Visit(node.Arguments[1], path + ".args[1]"), Visit(node.Arguments[2], path + ".args[2]"));
            }

            var arguments = node.Arguments.Select((arg, index) => Visit(arg, $"{path}.args[{index}]")).ToArray();
            switch (node.Name)
            {
                case "POLICY":
                case "QTY":
                case "RATE":
                case "DAYS_BETWEEN":
                case "DAYS_INCLUSIVE":
                    // Every argument of these lookups must already be literal text, otherwise the
                    // export is refused.
                    foreach (var name in arguments)
                    {
                        Text(name, node.Name, path);
                    }

                    // A lookup that resolved cannot fail; its folded artifact is exact.
                    return Resolved(new FunctionNode(node.Name, arguments));

                case "WAGE":
                {
                    var contextName = Text(arguments[0], node.Name, path);
                    if (externalExpression is null)
                    {
                        throw Refuse($"WAGE('{contextName}') requires a host expression mapping", path);
                    }

                    // The host expression is visited like any other subtree, so it is folded and
                    // checked under the same depth limit.
                    var expression = externalExpression(node.Name, contextName)
                        ?? throw Refuse($"The host supplied no expression for WAGE('{contextName}')", path);
                    return Visit(expression, path + ".external");
                }

                case "SLAB":
                {
                    var tableName = Text(arguments[0], node.Name, path);
                    // An unbound table name becomes an Excel error, not a refusal.
                    if (!context.SlabTables.TryGetValue(tableName, out var table))
                    {
                        return Error();
                    }

                    return Slab(table, arguments[1]);
                }

                case "FLOOR":
                    // FLOOR(x) = -CEILING(-x): Excel's FLOOR rounds up magnitude for negative values, which is not
                    // the evaluator's arithmetic floor.
                    return Negate(new FunctionNode("CEIL", [Negate(arguments[0])]));

                // Produces (args[0] * args[1]) / args[2] only when args[2] > 0 and args[1] >= 0;
                // otherwise an Excel error. For example, 3000, 10 and 30 give 1000.
                case "PRORATE":
                    return If(
                        Op(BinaryOperator.GreaterThan, arguments[2], Num(0m)),
                        If(
                            Op(BinaryOperator.GreaterThanOrEqual, arguments[1], Num(0m)),
                            Op(BinaryOperator.Divide, Op(BinaryOperator.Multiply, arguments[0], arguments[1]), arguments[2]),
                            Error()),
                        Error());

                case "ROUND":
                    return Round(arguments, path);
            }

            return new FunctionNode(node.Name, arguments);
        }

        private FormulaNode Round(FormulaNode[] args, string path)
        {
            // With two arguments the mode defaults to HALF_AWAY_FROM_ZERO; a third argument must
            // be literal text.
            var mode = args.Length == 2 ? RoundingModes.HalfAwayFromZero : Text(args[2], "ROUND mode", path);
            if (!RoundingModes.IsKnown(mode))
            {
                return Error();
            }

            // HALF_AWAY_FROM_ZERO is the default mode; omitting it keeps the projection as small as the source's intent.
            var rounded = mode == RoundingModes.HalfAwayFromZero
                ? new FunctionNode("ROUND", [args[0], args[1]])
                : new FunctionNode("ROUND", [args[0], args[1], new TextNode(mode)]);

            // ROUND applies the runtime's own checks: scale must be an integer in 0..28.
            if (args[1] is NumberNode scale)
            {
                // A literal scale is checked now: 2 keeps ROUND, while 2.5, -1 and 29 each become
                // an Excel error.
                return scale.Value >= 0m && scale.Value <= 28m && decimal.Truncate(scale.Value) == scale.Value
                    ? rounded
                    : Error();
            }

            // A computed scale is checked in Excel instead, and x = CEIL(x) holds only for whole
            // numbers, so 2.5 fails the last test.
            return If(
                Op(BinaryOperator.LessThan, args[1], Num(0m)),
                Error(),
                If(
                    Op(BinaryOperator.GreaterThan, args[1], Num(28m)),
                    Error(),
                    If(
                        Op(BinaryOperator.Equal, args[1], new FunctionNode("CEIL", [args[1]])),
                        rounded,
                        Error())));
        }

        /// <summary>Folds an all-literal subtree to its artifact; any evaluator signal becomes an Excel error.</summary>
        private FormulaNode Resolved(FormulaNode node)
        {
            try
            {
                // Evaluates with the real context, so a literal lookup folds to the bound value,
                // and a missing binding becomes an Excel error.
                var value = FormulaCompiler.Compile(node)
                    .Evaluate(context, TraceVerbosity.None).Value;
                // Any result that is not numeric, boolean or text, such as a date, cannot become a
                // literal and is emitted as an Excel error.
                return value.IsNumeric ? Num(value.AsDecimal()) : value.Kind switch
                {
                    ValueKind.Boolean => new BooleanNode(value.AsBoolean()),
                    ValueKind.Text => new TextNode(value.AsText()),
                    _ => Error(),
                };
            }
            catch (FormulaEvaluationException)
            {
                return Error();
            }
        }

        private static FormulaNode Slab(SlabTable table, FormulaNode input)
        {
            if (table.Mode == SlabMode.Lookup)
            {
                // SlabTable keeps bands ascending and apart, so at most one band holds the input, as
                // in the evaluator; an input below the first band or in a gap is the evaluator's error.
                FormulaNode result = Error();
                // Builds the nested IF from the last band back to the first, so the first band in
                // the list is tested first in the output and the lowest-bound error ends up
                // innermost.
                for (var i = table.Bands.Count - 1; i >= 0; i--)
                {
                    var band = table.Bands[i];
                    // When the table's value kind is not Amount, the band value is multiplied
                    // by the input; otherwise the band value is returned as it is.
                    FormulaNode value = table.ValueKind != SlabValueKind.Amount ? Op(BinaryOperator.Multiply, Num(band.Value), input) : Num(band.Value);
                    FormulaNode when = Op(BinaryOperator.GreaterThanOrEqual, input, Num(band.From));
                    if (band.To is { } upper)
                    {
                        when = If(when, Op(BinaryOperator.LessThan, input, Num(upper)), new BooleanNode(false));
                    }

                    result = If(when, value, result);
                }

                return result;
            }

            if (table.ValueKind != SlabValueKind.Rate)
            {
                return Error();
            }

            // Marginal: band contributions in order on contiguous bands; a gap between bands contributes nothing,
            // and exceeding the covered domain is the evaluator's error.
            FormulaNode total = Num(0m);
            // domainEnd follows the highest upper bound seen so far; each band that starts above
            // it records a gap at that point.
            var domainEnd = table.Bands[0].From;
            var bounded = new List<decimal>();
            foreach (var band in table.Bands)
            {
                if (band.From > domainEnd)
                {
                    bounded.Add(domainEnd);
                }

                // Each band adds Value * (min(input, To) - From) when the input is above From.
                // With bands [0,100) at 0.1 and [100,∞) at 0.2, an input of 150 gives 10 + 10 =
                // 20.
                var covered = band.To is { } upper ? new FunctionNode("MIN", [input, Num(upper)]) : input;
                var width = Op(BinaryOperator.Subtract, covered, Num(band.From));
                total = Op(BinaryOperator.Add, total, If(
                    Op(BinaryOperator.GreaterThan, input, Num(band.From)),
                    Op(BinaryOperator.Multiply, Num(band.Value), width),
                    Num(0m)));
                if (band.To is { } end)
                {
                    domainEnd = end;
                }
            }

            if (table.Bands[^1].To is not null)
            {
                // With a closed top band, inputs above the last upper bound are an error. An input
                // exactly at that bound still totals normally.
                total = If(Op(BinaryOperator.GreaterThan, input, Num(domainEnd)), Error(), total);
            }

            foreach (var gap in bounded)
            {
                // An input past the start of a gap is an error, matching the evaluator, even if a
                // later band covers it.
                total = If(Op(BinaryOperator.GreaterThan, input, Num(gap)), Error(), total);
            }

            return total;
        }

        /// <summary>The checker forces these to literal text, so anything else means the compile already failed.</summary>
        private static string Text(FormulaNode node, string operation, string path) =>
            node is TextNode literal ? literal.Value : throw Refuse($"{operation} requires a literal context name or mode for export", path);

        /// <summary>
        /// A known condition picks its arm at once, so no IF is emitted around a constant.
        /// </summary>
        private static FormulaNode If(FormulaNode condition, FormulaNode yes, FormulaNode no) =>
            condition is BooleanNode known ? (known.Value ? yes : no) : new FunctionNode("IF", [condition, yes, no]);

        private static NumberNode Num(decimal value) => new(value);

        private static UnaryNode Negate(FormulaNode value) => new(UnaryOperator.Negate, value);

        private static BinaryNode Op(BinaryOperator op, FormulaNode left, FormulaNode right) => new(op, left, right);

        // Zero divided by zero, so Excel itself evaluates to an error.
        private static FormulaNode Error() => Op(BinaryOperator.Divide, Num(0m), Num(0m));

        private static FormulaPrintException Refuse(string message, string path) => new(message, path);
    }
}
