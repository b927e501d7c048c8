/*
 * Turns a formula syntax tree into a compiled delegate that takes an evaluation context and a
 * trace collector and returns a FormulaValue. The public Compile hashes the tree, and the internal
 * overload builds the two lambda parameters, has a fresh BodyBuilder visit the tree into one
 * expression, and wraps the compiled lambda with the hash. BodyBuilder reaches every child through
 * Build, which enforces the nesting limit. Each node kind maps to a constant, a conditional, or a
 * call to a RuntimeOps method found once through Ops. Unsupported nodes, unknown names, wrong
 * argument counts and excessive depth raise FormulaCompileException before any delegate exists.
 */
using System.Linq.Expressions;
using System.Reflection;
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Evaluation;
using Cydano.FormulaEngine.Serialization;

namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// Lowers an AST into a delegate through an expression tree.
///
/// Every evaluation-time decision — dispatch, operator resolution, argument
/// types — has already happened by the time the delegate exists. Execution is
/// a direct walk over expression nodes through small runtime helpers, so a
/// compiled formula is a fixed chain of calls with no interpreter loop.
///
/// Traces are written during execution, not during compilation: the same cached
/// delegate serves runs with different trace collectors without recompiling.
/// </summary>
public static class FormulaCompiler
{
    public static CompiledFormula Compile(FormulaNode root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The hash is taken from the whole tree and stored unchanged in the result; the internal
        // overload lets a caller that already holds it pass it in.
        return Compile(root, AstHash.Compute(root));
    }

    internal static CompiledFormula Compile(FormulaNode root, string hash)
    {
        // Every emitted helper call refers to these two parameter objects, so one run's context
        // and trace flow to every node without being captured at compile time.
        var context = Expression.Parameter(typeof(EvaluationContext), "context");
        var trace = Expression.Parameter(typeof(TraceCollector), "trace");

        var body = new BodyBuilder(context, trace).Build(root);
        // The parameter order here, context then trace, must match the generic argument order of
        // the Func type.
        var lambda = Expression.Lambda<Func<EvaluationContext, TraceCollector?, FormulaValue>>(body, context, trace);

        return new CompiledFormula(hash, lambda.Compile());
    }

    /// <summary>
    /// The depth counter makes the builder stateful, which is why each compilation creates its own
    /// instance.
    /// </summary>
    private sealed class BodyBuilder : IFormulaNodeVisitor<Expression>
    {
        /// <summary>
        /// Counts nested Build calls, with the root at depth 1. A tree whose deepest path holds 500
        /// nodes compiles, and 501 throws. A deep tree therefore fails with a catchable exception
        /// rather than running out of stack during the recursive visit.
        /// </summary>
        private const int MaxDepth = 500;

        /// <summary>
        /// Shared boolean constants reused by boolean literals, Not, And and Or, so these nodes
        /// emit no new values.
        /// </summary>
        private static readonly ConstantExpression True = Expression.Constant(FormulaValue.Of(true));
        private static readonly ConstantExpression False = Expression.Constant(FormulaValue.Of(false));

        private readonly ParameterExpression _context;
        private readonly ParameterExpression _trace;
        private int _depth;

        internal BodyBuilder(ParameterExpression context, ParameterExpression trace)
        {
            _context = context;
            _trace = trace;
        }

        internal Expression Build(FormulaNode node)
        {
            // The throw comes before the try, so the counter is not restored. That has no effect,
            // because the exception ends the whole build.
            if (++_depth > MaxDepth)
            {
                throw new FormulaCompileException("Formula is nested too deeply to compile.");
            }

            try
            {
                return node.Accept(this);
            }
            finally
            {
                // Restoring on the way out means siblings are measured from their parent's level.
                // The three IF arguments each sit one level below the IF, not stacked on one
                // another.
                _depth--;
            }
        }

        public Expression VisitNumber(NumberNode node) => Expression.Constant(FormulaValue.Of(node.Value, ValueKind.Number));

        public Expression VisitBoolean(BooleanNode node) => node.Value ? True : False;

        public Expression VisitText(TextNode node) => Expression.Constant(FormulaValue.Of(node.Value));

        /// <summary>
        /// Only the name is fixed at compile time; the value is looked up through the context on
        /// each run.
        /// </summary>
        public Expression VisitReference(ReferenceNode node) => Expression.Call(
            Ops.GetValue,
            _context,
            Expression.Constant(node.Name),
            _trace);

        /// <summary>
        /// A parameter node is never lowered, so any tree that still contains one cannot be
        /// compiled.
        /// </summary>
        public Expression VisitParameter(ParameterNode node) => throw new FormulaCompileException(
            $"Parameter slot '{node.Name}' is unbound. Templates must be instantiated with parameter values before compilation.");

        public Expression VisitUnary(UnaryNode node)
        {
            // The operand is fully built, and may itself throw, before the operator is checked.
            var operand = Build(node.Operand);

            // Expression.Condition needs a bool test, so Ops.Condition must return bool. For Not,
            // a true operand selects False and a false operand selects True.
            return node.Operator switch
            {
                UnaryOperator.Negate => Expression.Call(Ops.Negate, operand, _trace),

                // Not yields the shared boolean literals rather than building new values.
                UnaryOperator.Not => Traced("not", Expression.Condition(
                    Expression.Call(Ops.Condition, operand),
                    False,
                    True)),

                var unknown => throw new FormulaCompileException($"Unsupported unary operator {unknown}."),
            };
        }

        public Expression VisitBinary(BinaryNode node)
        {
            // Both sides are built here even for And and Or, so compile errors in either side are
            // always reported. Only execution is short-circuited.
            var left = Build(node.Left);
            var right = Build(node.Right);

            // For And with a false left side, the result is False and the right side never runs.
            // For Or with a true left side, the result is True without running the right side.
            return node.Operator switch
            {
                BinaryOperator.Add => Expression.Call(Ops.Add, left, right, _trace),
                BinaryOperator.Subtract => Expression.Call(Ops.Subtract, left, right, _trace),
                BinaryOperator.Multiply => Expression.Call(Ops.Multiply, left, right, _trace),
                BinaryOperator.Divide => Expression.Call(Ops.Divide, left, right, _trace),

                BinaryOperator.Equal => Expression.Call(Ops.CompareEqual, left, right, _trace),
                BinaryOperator.NotEqual => Expression.Call(Ops.CompareNotEqual, left, right, _trace),
                BinaryOperator.GreaterThan => Expression.Call(Ops.CompareGreater, left, right, _trace),
                BinaryOperator.GreaterThanOrEqual => Expression.Call(Ops.CompareGreaterOrEqual, left, right, _trace),
                BinaryOperator.LessThan => Expression.Call(Ops.CompareLess, left, right, _trace),
                BinaryOperator.LessThanOrEqual => Expression.Call(Ops.CompareLessOrEqual, left, right, _trace),

                // AND and OR are lowered to branches so the operand that decided
                // the answer is the only one that runs. The other operand is
                // still checked as a boolean — short-circuiting must never be
                // the way a type error silently disappears.
                BinaryOperator.And => Traced("and", Expression.Condition(
                    Expression.Call(Ops.Condition, left),
                    Expression.Call(Ops.EnsureBoolean, right),
                    False)),
                BinaryOperator.Or => Traced("or", Expression.Condition(
                    Expression.Call(Ops.Condition, left),
                    True,
                    Expression.Call(Ops.EnsureBoolean, right))),

                var unknown => throw new FormulaCompileException($"Unsupported binary operator {unknown}."),
            };
        }

        public Expression VisitFunction(FunctionNode node)
        {
            // The registry compares names ordinally, so "ROUND" matches but "round" does not.
            if (!FunctionRegistry.TryGet(node.Name, out var signature))
            {
                throw new FormulaCompileException(
                    $"Unknown function '{node.Name}'. Supported functions: {FunctionRegistry.SupportedNames}.");
            }

            // Passing this check guarantees the index accesses below are in range. For example,
            // MIN with no arguments is rejected because its minimum is 1, so Variadic can always
            // read Arguments[0].
            if (!signature.Accepts(node.Arguments.Count))
            {
                throw new FormulaCompileException(
                    $"{node.Name} requires {signature.Describe()} argument(s), got {node.Arguments.Count}.");
            }

            // Each argument expression is built only in the arm that matches, and arguments are
            // built left to right in call order.
            return node.Name switch
            {
                "ROUND" => node.Arguments.Count == 2
                    ? Expression.Call(Ops.RoundDefault, Build(node.Arguments[0]), Build(node.Arguments[1]), _trace)
                    : Expression.Call(Ops.RoundWithMode, Build(node.Arguments[0]), Build(node.Arguments[1]), Build(node.Arguments[2]), _trace),

                "CEIL" => Expression.Call(Ops.Ceiling, Build(node.Arguments[0]), _trace),
                "FLOOR" => Expression.Call(Ops.Floor, Build(node.Arguments[0]), _trace),

                "MIN" => Variadic(node, Ops.Lesser),
                "MAX" => Variadic(node, Ops.Greater),

                // An expression-level conditional, not a runtime call: only the
                // selected branch evaluates, so an input or lookup nested in the
                // unselected branch is neither resolved nor traced.
                "IF" => Traced("IF", Expression.Condition(
                    Expression.Call(Ops.Condition, Build(node.Arguments[0])),
                    Build(node.Arguments[1]),
                    Build(node.Arguments[2]))),

                "SLAB" => Expression.Call(Ops.Slab, _context, Build(node.Arguments[0]), Build(node.Arguments[1]), _trace),

                "QTY" => Expression.Call(Ops.Quantity, _context, Build(node.Arguments[0]), _trace),
                "POLICY" => Expression.Call(Ops.Policy, _context, Build(node.Arguments[0]), _trace),
                "RATE" => Expression.Call(Ops.Rate, _context, Build(node.Arguments[0]), _trace),
                "WAGE" => Expression.Call(Ops.External, _context, Expression.Constant("WAGE"), Build(node.Arguments[0]), _trace),

                "PCT" => Expression.Call(Ops.Pct, Build(node.Arguments[0]), _trace),
                "PRORATE" => Expression.Call(Ops.Prorate, Build(node.Arguments[0]), Build(node.Arguments[1]), Build(node.Arguments[2]), _trace),
                "DAYS_BETWEEN" => Expression.Call(Ops.DaysBetween, _context, Build(node.Arguments[0]), Build(node.Arguments[1]), _trace),
                "DAYS_INCLUSIVE" => Expression.Call(Ops.DaysInclusive, _context, Build(node.Arguments[0]), Build(node.Arguments[1]), _trace),

                // Completeness guard for future registry entries: a name that
                // type-checked cannot reach execution without a rule.
                var unknown => throw new FormulaCompileException($"Function '{unknown}' is registered but has no compilation rule — the registry and the compiler are out of sync."),
            };
        }

        /// <summary>
        /// Folds from the left. MIN(a, b, c) becomes Lesser(Lesser(a, b), c), and a single argument
        /// is returned as is. The pairwise calls receive no trace, so only the final result is
        /// recorded, under the function name.
        /// </summary>
        private Expression Variadic(FunctionNode node, MethodInfo pairwise)
        {
            Expression current = Build(node.Arguments[0]);

            for (var i = 1; i < node.Arguments.Count; i++)
            {
                current = Expression.Call(pairwise, current, Build(node.Arguments[i]));
            }

            return Traced(node.Name, current);
        }

        /// <summary>
        /// The call's result stands in for the wrapped expression, so RuntimeOps.Traced must return
        /// the same type as the value it records.
        /// </summary>
        private Expression Traced(string name, Expression value) => Expression.Call(
            Ops.Traced,
            _trace,
            Expression.Constant(name),
            value);
    }

    /// <summary>
    /// Runtime helpers referenced by <see cref="MethodInfo"/> rather than written
    /// as lambdas, so the expression tree — and therefore the compiled formula —
    /// shows exactly which operation ran.
    /// </summary>
    private static class Ops
    {
        /// <summary>
        /// Runs once per field when Ops is first used. GetMethod returns null for a missing name
        /// and throws AmbiguousMatchException for an overloaded one, so each referenced RuntimeOps
        /// helper must be a single non-public static method.
        /// </summary>
        private static MethodInfo Of(string name) => typeof(RuntimeOps).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!;

        internal static readonly MethodInfo GetValue = Of(nameof(RuntimeOps.GetValue));
        internal static readonly MethodInfo Quantity = Of(nameof(RuntimeOps.Quantity));
        internal static readonly MethodInfo Policy = Of(nameof(RuntimeOps.Policy));
        internal static readonly MethodInfo Rate = Of(nameof(RuntimeOps.Rate));
        internal static readonly MethodInfo External = Of(nameof(RuntimeOps.External));
        internal static readonly MethodInfo Slab = Of(nameof(RuntimeOps.Slab));

        internal static readonly MethodInfo Add = Of(nameof(RuntimeOps.Add));
        internal static readonly MethodInfo Subtract = Of(nameof(RuntimeOps.Subtract));
        internal static readonly MethodInfo Multiply = Of(nameof(RuntimeOps.Multiply));
        internal static readonly MethodInfo Divide = Of(nameof(RuntimeOps.Divide));
        internal static readonly MethodInfo Negate = Of(nameof(RuntimeOps.Negate));

        internal static readonly MethodInfo CompareEqual = Of(nameof(RuntimeOps.CompareEqual));
        internal static readonly MethodInfo CompareNotEqual = Of(nameof(RuntimeOps.CompareNotEqual));
        internal static readonly MethodInfo CompareGreater = Of(nameof(RuntimeOps.CompareGreater));
        internal static readonly MethodInfo CompareGreaterOrEqual = Of(nameof(RuntimeOps.CompareGreaterOrEqual));
        internal static readonly MethodInfo CompareLess = Of(nameof(RuntimeOps.CompareLess));
        internal static readonly MethodInfo CompareLessOrEqual = Of(nameof(RuntimeOps.CompareLessOrEqual));

        /// <summary>
        /// Condition unwraps a value into the bool that conditionals test. EnsureBoolean keeps the
        /// value as a FormulaValue, which is why And and Or use it for their right-hand branch.
        /// </summary>
        internal static readonly MethodInfo Condition = Of(nameof(RuntimeOps.Condition));
        internal static readonly MethodInfo EnsureBoolean = Of(nameof(RuntimeOps.EnsureBoolean));
        internal static readonly MethodInfo Traced = Of(nameof(RuntimeOps.Traced));

        internal static readonly MethodInfo RoundDefault = Of(nameof(RuntimeOps.RoundDefault));
        internal static readonly MethodInfo RoundWithMode = Of(nameof(RuntimeOps.RoundWithMode));
        internal static readonly MethodInfo Ceiling = Of(nameof(RuntimeOps.Ceiling));
        internal static readonly MethodInfo Floor = Of(nameof(RuntimeOps.Floor));
        internal static readonly MethodInfo Lesser = Of(nameof(RuntimeOps.Lesser));
        internal static readonly MethodInfo Greater = Of(nameof(RuntimeOps.Greater));

        internal static readonly MethodInfo Pct = Of(nameof(RuntimeOps.Pct));
        internal static readonly MethodInfo Prorate = Of(nameof(RuntimeOps.Prorate));
        internal static readonly MethodInfo DaysBetween = Of(nameof(RuntimeOps.DaysBetween));
        internal static readonly MethodInfo DaysInclusive = Of(nameof(RuntimeOps.DaysInclusive));
    }
}
