using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Dependencies;

namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// Validates formulas without compiling or evaluating them. Only the
/// structural <see cref="ValidationSchema"/> is consulted: no currency
/// amounts, rates, policies or dates are needed, and a clean result says
/// nothing about whether evaluation would throw, since unknown keys fail at
/// run time against the real context.
///
/// Diagnostic paths join the visited segments with dots, for example
/// <c>root.args[0].left</c>.
/// </summary>
public static class FormulaValidator
{
    /// <summary>
    /// Validates one formula against <paramref name="schema"/>. References to
    /// formulas cannot be checked in isolation and are assumed to have the
    /// declared <see cref="ValidationSchema.References"/> kind; use
    /// <see cref="ValidateSet"/> to check a set.
    /// </summary>
    public static ValidationResult Validate(
        FormulaNode root,
        ValidationSchema? schema = null)
    {
        ArgumentNullException.ThrowIfNull(root);

        var diagnostics = new List<ValidationDiagnostic>();
        // A null schema falls back to Permissive for this call.
        var checker = new TypeChecker(schema ?? ValidationSchema.Permissive, diagnostics);
        checker.Check(root);

        // The result holds every diagnostic in the order it was found, with errors and warnings
        // together.
        return new ValidationResult(diagnostics);
    }

    /// <summary>
    /// Validates a complete formula set: each formula's cross-references,
    /// dependency cycles and declared semantic <paramref name="lints"/>.
    /// Structural problems in one formula do not stop the others from being
    /// checked.
    /// </summary>
    public static ValidationResult ValidateSet(
        IReadOnlyDictionary<string, FormulaNode> formulas,
        ValidationSchema? schema = null,
        IReadOnlyList<SemanticLint>? lints = null)
    {
        ArgumentNullException.ThrowIfNull(formulas);
        var validationSchema = schema ?? ValidationSchema.Permissive;
        var diagnostics = new List<ValidationDiagnostic>();

        // Each cross-reference is checked against the referenced formula's
        // value kind, so a value and the formulas that use it cannot disagree.
        // Formulas must be visited dependencies-first to have those kinds, and
        // several rules want the same order -- so the graph is built once.
        DependencyGraph? graph = null;
        // A cycle is recorded as one set-level FE013 with no path or formula name, and type
        // checking still runs over every formula.
        try
        {
            graph = DependencyGraph.Build(formulas);
        }
        catch (FormulaCycleException cycle)
        {
            diagnostics.Add(
                new ValidationDiagnostic(
                    ValidationSeverity.Error,
                    ValidationCodes.Cycle,
                    cycle.Message,
                    path: null,
                    formulaName: null));
        }

        var formulaKinds = new Dictionary<string, ValueKind>(StringComparer.Ordinal);
        // Formulas are checked in evaluation order, so each referenced formula's kind is already
        // recorded. When a cycle stopped the graph from being built, the names are taken in
        // ordinal order instead, which keeps the diagnostics deterministic. References to formulas
        // not yet checked then fall back to Any.
        foreach (var name in (graph?.EvaluationOrder as IEnumerable<string>
            ?? formulas.Keys.Order(StringComparer.Ordinal)))
        {
            var checker = new TypeChecker(
                validationSchema, diagnostics, formulas, formulaKinds, name);
            // The kind is stored only after the whole formula is checked, so a self-reference
            // inside it still finds no kind.
            formulaKinds[name] = checker.Check(formulas[name]);
        }

        if (lints is not null)
        {
            var lintContext = new SemanticLintContext(formulas, graph,
                validationSchema, diagnostics);
            for (var index = 0; index < lints.Count; index++)
            {
                // A null entry throws, but lints before it have already run and added their
                // diagnostics.
                var lint = lints[index]
                    ?? throw new ArgumentException($"Lint {index} is null.", nameof(lints));
                lint(lintContext);
            }
        }

        return new ValidationResult(diagnostics);
    }

    /// <summary>
    /// One checker is made per formula. It walks the tree once, returns the inferred kind and
    /// appends diagnostics to the shared list.
    /// </summary>
    private sealed class TypeChecker : IFormulaNodeVisitor<ValueKind>
    {
        // The nodes were accepted as a bounded tree, so a recursive walk is too.
        private const int MaxDepth = 500;

        private readonly ValidationSchema _schema;
        private readonly List<ValidationDiagnostic> _diagnostics;
        private readonly IReadOnlyDictionary<string, FormulaNode>? _setFormulas;
        private readonly IReadOnlyDictionary<string, ValueKind>? _formulaKinds;
        private readonly string? _formulaName;

        private int _depth;
        private bool _depthReported;
        private readonly List<string> _segments = [];

        internal TypeChecker(
            ValidationSchema schema,
            List<ValidationDiagnostic> diagnostics,
            IReadOnlyDictionary<string, FormulaNode>? setFormulas = null,
            IReadOnlyDictionary<string, ValueKind>? formulaKinds = null,
            string? formulaName = null)
        {
            _schema = schema;
            _diagnostics = diagnostics;
            _setFormulas = setFormulas;
            _formulaKinds = formulaKinds;
            _formulaName = formulaName;
        }

        /// <summary>
        /// Every path starts at "root", for example root.args[1].left.
        /// </summary>
        internal ValueKind Check(FormulaNode root) => Visit(root, "root");

        private ValueKind Visit(FormulaNode node, string segment)
        {
            // The segment and depth are pushed here and popped in the finally block, so the path
            // stays balanced even if a visitor throws.
            _segments.Add(segment);
            _depth++;
            try
            {
                // Past 500 levels the subtree is not visited at all. FE014 is reported once per
                // checker, which means once per formula in a set.
                if (_depth > MaxDepth)
                {
                    if (!_depthReported)
                    {
                        Report(ValidationSeverity.Error, ValidationCodes.NestingTooDeep, "Formula is nested too deeply to validate.");
                        _depthReported = true;
                    }

                    // Any suppresses kind errors in the parents of the cut-off subtree.
                    return ValueKind.Any;
                }

                return node.Accept(this);
            }
            finally
            {
                _depth--;
                _segments.RemoveAt(_segments.Count - 1);
            }
        }

        public ValueKind VisitNumber(NumberNode node) => ValueKind.Number;
        public ValueKind VisitBoolean(BooleanNode node) => ValueKind.Boolean;
        public ValueKind VisitText(TextNode node) => ValueKind.Text;

        /// <summary>
        /// Lookup order is set kinds, then set names, then declared references. A name that is both
        /// a formula and a declared reference takes the formula's kind.
        /// </summary>
        public ValueKind VisitReference(ReferenceNode node)
        {
            // Within a formula set a reference is another formula's total and
            // carries that formula's kind, when the referenced formula was
            // already checked. A self-reference or a forward reference has no
            // kind yet, and neither does one closing a cycle: those cases are
            // reported well enough by the reference and cycle rules and
            // guessing a kind for them would only add a second diagnostic.
            if (_formulaKinds is not null
                && _formulaKinds.TryGetValue(node.Name, out var formulaKind))
            {
                return formulaKind;
            }

            // A formula in the set that has no recorded kind yet (self, forward or cyclic) is
            // accepted as Any without FE004.
            if (_setFormulas is not null && _setFormulas.ContainsKey(node.Name))
            {
                return ValueKind.Any;
            }

            // With no declared references any name is accepted and its kind
            // is unknown.
            if (_schema.References is null)
            {
                return ValueKind.Any;
            }

            // A declared reference carries its declared kind.
            if (_schema.References.TryGetValue(node.Name, out var declared))
            {
                return declared;
            }

            Report(
                ValidationSeverity.Error,
                ValidationCodes.UnknownReference,
                $"Reference '{node.Name}' is not a declared context value or a formula in the set.");
            return ValueKind.Any;
        }

        public ValueKind VisitParameter(ParameterNode node)
        {
            if (!_schema.AllowParameters)
            {
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.UnboundParameter,
                    $"Parameter slot '{node.Name}' is unbound — instantiate the template with parameter values before validating as concrete content.");
            }

            if (node.DefaultValue is not null)
            {
                // Any literal that is not a number or a boolean is taken as text.
                var defaultKind = node.DefaultValue switch
                {
                    NumberNode => ValueKind.Number,
                    BooleanNode => ValueKind.Boolean,
                    _ => ValueKind.Text,
                };

                // A number literal fits any numeric declared type, so a Money parameter with a
                // default of 100 passes.
                var compatible =
                    node.Type == ValueKind.Any || defaultKind == node.Type
                    || (defaultKind == ValueKind.Number && IsNumericKind(node.Type));
                if (!compatible)
                {
                    Report(ValidationSeverity.Error, ValidationCodes.TypeMismatch, $"Parameter '{node.Name}' declares type {node.Type} but its default is a {defaultKind} literal.");
                }
            }

            // The declared type is returned even when FE003 or FE010 was reported, so the parents
            // are checked against it.
            return node.Type;
        }

        public ValueKind VisitUnary(UnaryNode node)
        {
            var operand = Visit(node.Operand, "operand");
            if (node.Operator == UnaryOperator.Negate)
            {
                // Negation keeps the kind: -Money is still Money.
                return RequireNumeric("negate", operand) ? operand : ValueKind.Any;
            }

            if (operand != ValueKind.Boolean && operand != ValueKind.Any)
            {
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    $"Operator 'not' requires a boolean but got {operand}.");
            }

            // 'not' always yields Boolean, even after an error, so the error does not cascade into
            // the parents.
            return ValueKind.Boolean;
        }

        public ValueKind VisitBinary(BinaryNode node)
        {
            var left = Visit(node.Left, "left");
            var right = Visit(node.Right, "right");

            return node.Operator switch
            {
                BinaryOperator.Add => Additive("add", left, right),
                BinaryOperator.Subtract => Additive("subtract", left, right),
                BinaryOperator.Multiply => Multiply(left, right),
                BinaryOperator.Divide => Divide(left, right),
                BinaryOperator.Equal => Comparison("equal", left, right, ordering: false),
                BinaryOperator.NotEqual => Comparison("notEqual", left, right, ordering: false),
                BinaryOperator.GreaterThan => Comparison("greaterThan", left, right, ordering: true),
                BinaryOperator.GreaterThanOrEqual => Comparison("greaterThanOrEqual", left, right, ordering: true),
                BinaryOperator.LessThan => Comparison("lessThan", left, right, ordering: true),
                BinaryOperator.LessThanOrEqual => Comparison("lessThanOrEqual", left, right, ordering: true),
                BinaryOperator.And => Logical("and", left, right),
                _ => Logical("or", left, right),
            };
        }

        private ValueKind Additive(string op, ValueKind left, ValueKind right)
        {
            // The non-short-circuit | is deliberate: both operands are checked, so a text on each
            // side yields two FE010 diagnostics.
            if (!RequireNumeric(op, left) | !RequireNumeric(op, right))
            {
                return ValueKind.Any;
            }

            // A percent takes part in an addition only with another percent.
            if (left == ValueKind.Percent || right == ValueKind.Percent)
            {
                // Percent + Percent is Percent. Percent + Any becomes Any with no report, because
                // the other side is unknown.
                if (left == right)
                {
                    return ValueKind.Percent;
                }

                // The other side is the non-percent operand. It is reported only when its kind is
                // known.
                var other = left == ValueKind.Percent ? right : left;
                if (other != ValueKind.Any)
                {
                    Report(
                        ValidationSeverity.Error,
                        ValidationCodes.PercentArithmetic,
                        $"A percent may be added to or subtracted from another percent only, not {other}. " +
                        "Convert it to a rate with PCT(x) first.");
                }

                return ValueKind.Any;
            }

            // Equal kinds are checked first, so Number + Number stays Number and Any + Any stays
            // Any.
            if (left == right)
            {
                return left;
            }

            if (left == ValueKind.Any || right == ValueKind.Any)
            {
                return ValueKind.Any;
            }

            // A plain number is an amount or a count, so it adopts the other
            // side's kind: ROUND(...) + 1 stays Money.
            if (left == ValueKind.Number)
            {
                return right;
            }

            if (right == ValueKind.Number)
            {
                return left;
            }

            // Anything left mixes two unit kinds. That is allowed (a Days and
            // Hours both flow as whole counts) but the result kind is unknown,
            // so this is a warning rather than an error.
            Report(
                ValidationSeverity.Warning,
                ValidationCodes.KindMismatch,
                $"Operator '{op}' mixes {left} and {right}; the result kind is unknown.");

            return ValueKind.Any;
        }

        private ValueKind Multiply(ValueKind left, ValueKind right)
        {
            // The non-short-circuit | reports each non-numeric side.
            if (!RequireNumeric("multiply", left) | !RequireNumeric("multiply", right))
            {
                return ValueKind.Any;
            }

            // Any percent operand stops the inference with FE011, even Percent * Number.
            if (!ForbidPercent("multiply", left, right))
            {
                return ValueKind.Any;
            }

            // An unknown side gives an unknown result, with no report.
            if (left == ValueKind.Any || right == ValueKind.Any)
            {
                return ValueKind.Any;
            }

            if (left == ValueKind.Number)
            {
                return right;
            }

            if (right == ValueKind.Number)
            {
                return left;
            }

            // Rate * Money is Money and Rate * Rate is Rate. Rate with any other unit, such as
            // Days, becomes Any without a report.
            if (left == ValueKind.Rate || right == ValueKind.Rate)
            {
                var other = left == ValueKind.Rate ? right : left;
                if (other is not (ValueKind.Money or ValueKind.Rate))
                {
                    return ValueKind.Any;
                }

                return other;
            }

            // Money * Money or Days * Days gives a warning. Two different units, such as Days *
            // Hours, silently become Any.
            if (left == right)
            {
                Report(
                    ValidationSeverity.Warning,
                    ValidationCodes.KindMismatch,
                    $"Multiplying {left} by {left} is rarely meaningful — should one side be a rate?");

                return ValueKind.Any;
            }

            return ValueKind.Any;
        }

        private ValueKind Divide(ValueKind left, ValueKind right)
        {
            // The non-short-circuit | reports each non-numeric side.
            if (!RequireNumeric("divide", left) | !RequireNumeric("divide", right))
            {
                return ValueKind.Any;
            }

            if (!ForbidPercent("divide", left, right))
            {
                return ValueKind.Any;
            }

            if (left == ValueKind.Any || right == ValueKind.Any)
            {
                return ValueKind.Any;
            }

            // Dividing by a plain number keeps the left kind: Money / 12 is Money.
            if (right == ValueKind.Number)
            {
                return left;
            }

            // Rate / Rate is Number, while Money / Rate stays Money.
            if (right == ValueKind.Rate)
            {
                return left == ValueKind.Rate ? ValueKind.Number : left;
            }

            // Like units cancel: Days / Days is Number.
            if (left == right)
            {
                return ValueKind.Number;
            }

            // Money per count or time unit is a rate: Money / Days is Rate. A case such as Number
            // / Money becomes Any.
            if (left == ValueKind.Money && MoneyPerUnit(right))
            {
                return ValueKind.Rate;
            }

            return ValueKind.Any;
        }

        private ValueKind Comparison(string op, ValueKind left, ValueKind right, bool ordering)
        {
            // A comparison that involves Any is never reported, yet it still yields Boolean.
            if (left != ValueKind.Any && right != ValueKind.Any)
            {
                // && binds tighter than ||, so ordering means either both numeric or both Date.
                // Equality only needs the same family, so Money == Days passes while Text ==
                // Number fails.
                var comparable = ordering
                    ? IsNumericKind(left) && IsNumericKind(right)
                      || (left == ValueKind.Date && right == ValueKind.Date)
                    : Family(left) == Family(right);

                if (!comparable)
                {
                    Report(
                        ValidationSeverity.Error,
                        ValidationCodes.TypeMismatch,
                        ordering
                            ? $"Operator '{op}' requires two numbers or two dates but got {left} and {right}."
                            : $"Operator '{op}' cannot compare {left} with {right}.");
                }
                else if ((left == ValueKind.Percent) != (right == ValueKind.Percent))
                {
                    // A percent sits beside another percent (a shock, compared
                    // against zero) or beside a plain count of points, never
                    // beside a rate or money: the same line the sum draws.
                    var other = left == ValueKind.Percent ? right : left;
                    if (other != ValueKind.Number)
                    {
                        Report(
                            ValidationSeverity.Error,
                            ValidationCodes.PercentArithmetic,
                            $"A percent compares only with another percent or a plain number, not {other}. " +
                            "Convert it to a rate with PCT(x) first.");
                    }
                }
            }

            return ValueKind.Boolean;
        }

        private ValueKind Logical(string op, ValueKind left, ValueKind right)
        {
            // Both sides are checked, so each non-boolean side is reported on its own.
            RequireBoolean(op, left);
            RequireBoolean(op, right);
            return ValueKind.Boolean;
        }

        public ValueKind VisitFunction(FunctionNode node)
        {
            if (!FunctionRegistry.TryGet(node.Name, out var signature))
            {
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.UnknownFunction,
                    $"Unknown function '{node.Name}'. Supported functions: {FunctionRegistry.SupportedNames}.");

                // Arguments of an unknown function are still visited so that their own problems
                // are reported.
                VisitArguments(node);
                return ValueKind.Any;
            }

            // A schema that declares a set of functions allows only those.
            if (_schema.Functions is not null && !_schema.Functions.Contains(node.Name))
            {
                // FE015 does not stop checking, so arity and argument kinds are still validated.
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.FunctionNotAllowed,
                    $"Function '{node.Name}' is not allowed in this context.");
            }

            if (!signature.Accepts(node.Arguments.Count))
            {
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.WrongArity,
                    $"{node.Name} requires {signature.Describe()} argument(s), got {node.Arguments.Count}.");

                // A call with the wrong arity is not type-checked by signature, but its arguments
                // are still visited.
                VisitArguments(node);
                return ValueKind.Any;
            }

            switch (node.Name)
            {
                case "ROUND":
                    return Round(node);
                case "FLOOR":
                case "CEIL":
                    {
                        var value = Argument(node, 0);
                        if (!RequireNumericArg($"{node.Name} value", value, 0))
                        {
                            return ValueKind.Any;
                        }

                        // FLOOR and CEIL keep their argument's kind: FLOOR(Money) is Money.
                        return value;
                    }
                case "MIN":
                case "MAX":
                    return MinMax(node);
                case "IF":
                    return If(node);
                case "SLAB":
                    return Slab(node);
                case "QTY":
                    KeyArgument(node, 0, "QTY code", _schema.Quantities, ValidationCodes.UnknownQuantity, "quantity");
                    return ValueKind.Number;
                case "POLICY":
                    return Policy(node);
                case "RATE":
                    KeyArgument(node, 0, "RATE code", _schema.Rates, ValidationCodes.UnknownRate, "rate");
                    return ValueKind.Rate;
                case "WAGE":
                    // No catalogue is passed, so the key is only required to be text and never
                    // checked by name.
                    KeyArgument(node, 0, "WAGE key", null, ValidationCodes.UnknownReference, "external");
                    return ValueKind.Any;
                case "PCT":
                    // PCT turns a percent, or a plain number, into a rate.
                    var percent = Argument(node, 0);
                    // The result is Rate even when the argument is rejected, so the parents are
                    // still typed.
                    if (percent is not (ValueKind.Number or ValueKind.Percent or ValueKind.Any))
                    {
                        ReportAt(
                            "args[0]",
                            ValidationSeverity.Error,
                            ValidationCodes.TypeMismatch,
                            $"PCT accepts a percent or a plain number but got {percent}.");
                    }

                    return ValueKind.Rate;
                case "PRORATE":
                    return Prorate(node);
                case "DAYS_BETWEEN":
                case "DAYS_INCLUSIVE":
                    return DayCount(node);
                default:
                    VisitArguments(node);
                    return ValueKind.Any;
            }
        }

        // ROUND returns its first argument's own kind.
        private ValueKind Round(FunctionNode node)
        {
            var value = Argument(node, 0);
            var valueNumeric = RequireNumericArg("ROUND value", value, 0);

            var decimals = Argument(node, 1);
            RequireNumericArg("ROUND decimals", decimals, 1);
            // Only a literal decimals argument is range-checked. Both 2.5 and 29 fail, while an
            // expression is accepted.
            if (node.Arguments[1] is NumberNode digits
                && (digits.Value != decimal.Truncate(digits.Value)
                    || digits.Value < 0 || digits.Value > 28))
            {
                ReportAt(
                    "args[1]",
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    FormattableString.Invariant(
                        $"ROUND decimals must be a whole number between 0 and 28 but got {digits.Value}."));
            }

            if (node.Arguments.Count == 3)
            {
                var mode = Argument(node, 2);
                // A non-text mode is reported once, without also checking the name.
                if (mode != ValueKind.Text && mode != ValueKind.Any)
                {
                    ReportAt(
                        "args[2]",
                        ValidationSeverity.Error,
                        ValidationCodes.TypeMismatch,
                        $"ROUND mode requires text but got {mode}.");
                }
                else if (node.Arguments[2] is TextNode named
                    && !RoundingModes.IsKnown(named.Value))
                {
                    ReportAt(
                        "args[2]",
                        ValidationSeverity.Error,
                        ValidationCodes.TypeMismatch,
                        $"Unknown ROUND mode '{named.Value}'. Supported modes: {RoundingModes.Supported}.");
                }
            }

            // A non-numeric value gives Any, so the same error is not repeated further up.
            return valueNumeric ? value : ValueKind.Any;
        }

        // MIN and MAX return one of their arguments, so the alternatives must
        // agree. A percent is never exchangeable with the other kinds, in
        // either argument order.
        private ValueKind MinMax(FunctionNode node)
        {
            var result = ValueKind.Any;
            var sawPercent = false;
            var sawQuantity = false;
            for (var index = 0; index < node.Arguments.Count; index++)
            {
                var argument = Argument(node, index);
                RequireNumericArg($"{node.Name} argument", argument, index);

                sawPercent |= argument == ValueKind.Percent;
                // Any counts as neither percent nor quantity, so MIN(percent, unknown) is not
                // flagged. A plain Number does count as a quantity: MIN(percent, 5) is FE011.
                sawQuantity |= IsNumericKind(argument) && argument != ValueKind.Percent;

                // The first argument seeds the result, and every later one narrows it through
                // Unify.
                result = index == 0 ? argument : Unify(result, argument);
            }

            // A percent is exchangeable with nothing but another percent,
            // whichever side it is on.
            if (sawPercent && sawQuantity)
            {
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.PercentArithmetic,
                    $"{node.Name} mixes percent with other kinds — a percent compares only with another percent.");
            }

            return result;
        }

        // IF returns one branch unchanged, so the branches must agree.
        private ValueKind If(FunctionNode node)
        {
            var condition = Argument(node, 0);
            if (condition != ValueKind.Boolean && condition != ValueKind.Any)
            {
                ReportAt(
                    "args[0]",
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    $"IF condition must be a boolean but got {condition}.");
            }

            // The condition's kind does not affect the result. IF(c, 0, Money) is Money, while
            // IF(c, Money, Days) is Any.
            return Unify(Argument(node, 1), Argument(node, 2));
        }

        // SLAB returns the looked-up value. Only a table declared in the
        // schema as a rate table keeps the kind of a Number or Money input;
        // otherwise the result kind is unknown.
        private ValueKind Slab(FunctionNode node)
        {
            // The input is visited before the table name, so its diagnostics come first.
            var input = Argument(node, 1);
            RequireNumericArg("SLAB input", input, 1);

            var table = node.Arguments[0];
            var valueKind = Argument(node, 0);
            // A non-text table name stops here, so the slab catalogue is not consulted.
            if (valueKind is not ValueKind.Text and not ValueKind.Any)
            {
                ReportAt(
                    "args[0]",
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    $"SLAB table name requires text but got {valueKind}.");

                return ValueKind.Any;
            }

            // A computed table name, or a schema with no slab tables, leaves the name unchecked
            // and the result kind unknown.
            if (table is not TextNode { Value: var tableName } || _schema.SlabTables is null)
            {
                return ValueKind.Any;
            }

            if (!_schema.SlabTables.TryGetValue(tableName, out var signature))
            {
                ReportAt(
                    "args[0]",
                    ValidationSeverity.Error,
                    ValidationCodes.UnknownSlabTable,
                    $"Slab table '{tableName}' is not declared in the validation schema.");

                return ValueKind.Any;
            }

            // Only Number or Money input through a rate table keeps its kind. Days input, or any
            // other table kind, gives Any.
            return signature.ValueKind is Evaluation.SlabValueKind.Rate
                && input is ValueKind.Number or ValueKind.Money
                ? input
                : ValueKind.Any;
        }

        // POLICY returns the named policy's declared kind. When the schema's
        // policy catalogue contains a matching name, the result carries that
        // kind; an unknown name is reported as FE006. The literal-form check
        // (FE010 on a non-text key) is kept independent of whether the schema
        // declares policies.
        private ValueKind Policy(FunctionNode node)
        {
            var key = Argument(node, 0);
            // A non-text key stops here with FE010, before any catalogue lookup.
            if (key is not ValueKind.Text and not ValueKind.Any)
            {
                ReportAt(
                    "args[0]",
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    $"POLICY key requires text but got {key}.");

                return ValueKind.Any;
            }

            // A computed key, or a schema with no policy catalogue, gives Any without a name
            // check.
            if (node.Arguments[0] is not TextNode { Value: var name } || _schema.Policies is null)
            {
                return ValueKind.Any;
            }

            // A declared policy returns its declared kind, for example Rate or Money.
            if (_schema.Policies.TryGetValue(name, out var declared))
            {
                return declared;
            }

            ReportAt(
                "args[0]",
                ValidationSeverity.Error,
                ValidationCodes.UnknownPolicy,
                $"Policy '{name}' is not declared in the validation schema.");

            return ValueKind.Any;
        }

        // PRORATE(amount, numerator, denominator): the amount scaled by the
        // numerator over the denominator. A literal numerator must not be
        // negative and a literal denominator must be positive. A percent is
        // inert under multiplication and division, so it cannot flow through
        // PRORATE either.
        private ValueKind Prorate(FunctionNode node)
        {
            var amount = Argument(node, 0);
            var amountNumeric = RequireNumericArg("PRORATE amount", amount, 0);

            var numerator = Argument(node, 1);
            RequireNumericArg("PRORATE numerator", numerator, 1);

            var denominator = Argument(node, 2);
            RequireNumericArg("PRORATE denominator", denominator, 2);

            // A percent anywhere returns early, so the literal numerator and denominator checks
            // below are skipped for that call.
            if (amount == ValueKind.Percent
                || numerator == ValueKind.Percent
                || denominator == ValueKind.Percent)
            {
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.PercentArithmetic,
                    "A percent is inert in multiplication and division and cannot flow through PRORATE — " +
                    "convert it to a rate with PCT(x) first.");

                return ValueKind.Any;
            }

            // For example, PRORATE(x, -1, 30) is rejected, while a numerator of 0 is accepted.
            if (node.Arguments[1] is NumberNode { Value: var shareNumber } && shareNumber < 0)
            {
                ReportAt(
                    "args[1]",
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    FormattableString.Invariant(
                        $"PRORATE numerator must not be negative but got {shareNumber}."));
            }

            // Both 0 and -30 are rejected as the denominator. An expression denominator is not
            // checked here.
            if (node.Arguments[2] is NumberNode { Value: var periodNumber } && periodNumber <= 0)
            {
                ReportAt(
                    "args[2]",
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    FormattableString.Invariant(
                        $"PRORATE denominator must be positive but got {periodNumber}."));
            }

            // The result carries the amount's kind: PRORATE(Money, Days, Days) is Money.
            return amountNumeric ? amount : ValueKind.Any;
        }

        // Day counts carry their own Days kind. The two arguments are date
        // names, checked against the schema's declared dates when it has them.
        private ValueKind DayCount(FunctionNode node)
        {
            // Both date names are checked even if the first one fails.
            KeyArgument(node, 0, $"{node.Name} start date name", _schema.Dates, ValidationCodes.UnknownDate, "date");
            KeyArgument(node, 1, $"{node.Name} end date name", _schema.Dates, ValidationCodes.UnknownDate, "date");
            return ValueKind.Days;
        }

        private void VisitArguments(FunctionNode node)
        {
            for (var index = 0; index < node.Arguments.Count; index++)
            {
                Argument(node, index);
            }
        }

        private ValueKind Argument(FunctionNode node, int index) =>
            Visit(node.Arguments[index], $"args[{index}]");

        // Checks an argument that must be static text, and — when the schema
        // declares a catalogue of its valid names — the name itself.
        // Non-literal keys are still visited but not catalogue-checked, so an
        // expression-valued key surfaces whatever its own interior problem is.
        private void KeyArgument(
            FunctionNode node,
            int index,
            string role,
            IReadOnlySet<string>? declared,
            string code,
            string noun)
        {
            var kind = Argument(node, index);
            if (kind is not ValueKind.Text and not ValueKind.Any)
            {
                ReportAt(
                    $"args[{index}]",
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    $"{role} requires text but got {kind}.");

                return;
            }

            // Only a literal key is looked up in the catalogue. A text-valued expression passes
            // once its kind is Text or Any.
            if (declared is not null && node.Arguments[index] is TextNode { Value: var name}
                && !declared.Contains(name))
            {
                ReportAt(
                    $"args[{index}]",
                    ValidationSeverity.Error,
                    code,
                    $"{char.ToUpperInvariant(noun[0])}{noun[1..]} '{name}' is not declared in the validation schema.");
            }
        }

        private bool RequireNumeric(string op, ValueKind kind)
        {
            if (kind == ValueKind.Any || IsNumericKind(kind))
            {
                return true;
            }

            Report(
                ValidationSeverity.Error,
                ValidationCodes.TypeMismatch,
                $"Operator '{op}' requires numeric operands but got {kind}.");

            return false;
        }

        /// <summary>
        /// Same rule as RequireNumeric, but the diagnostic points at the argument's own path
        /// segment.
        /// </summary>
        private bool RequireNumericArg(string role, ValueKind kind, int index)
        {
            if (kind == ValueKind.Any || IsNumericKind(kind))
            {
                return true;
            }

            ReportAt(
                $"args[{index}]",
                ValidationSeverity.Error,
                ValidationCodes.TypeMismatch,
                $"{role} requires a number but got {kind}.");

            return false;
        }

        private void RequireBoolean(string op, ValueKind kind)
        {
            if (kind != ValueKind.Boolean && kind != ValueKind.Any)
            {
                Report(
                    ValidationSeverity.Error,
                    ValidationCodes.TypeMismatch,
                    $"Operator '{op}' requires boolean operands but got {kind}.");
            }
        }

        // A percent is inert in multiplication and division: it has to be
        // converted to a rate with PCT first.
        private bool ForbidPercent(string op, ValueKind left, ValueKind right)
        {
            if (left != ValueKind.Percent && right != ValueKind.Percent)
            {
                return true;
            }

            Report(
                ValidationSeverity.Error,
                ValidationCodes.PercentArithmetic,
                $"A percent is inert in multiplication and division ('{op}') — convert it to a rate with PCT(x) first.");

            return false;
        }

        // IF, MIN and MAX return one of their value operands unchanged, so the
        // alternatives have to be arithmetic-compatible: the same kind, with a
        // plain Number adapting to any numeric kind. Otherwise the result kind
        // is unknown.
        private static ValueKind Unify(ValueKind a, ValueKind b)
        {
            // For example, Unify(Number, Money) is Money, Unify(Money, Days) is Any, and
            // Unify(Number, Text) is Any.
            if (a == b)
            {
                return a;
            }

            if (a == ValueKind.Number && IsNumericKind(b))
            {
                return b;
            }

            if (b == ValueKind.Number && IsNumericKind(a))
            {
                return a;
            }

            return ValueKind.Any;
        }

        private static bool IsNumericKind(ValueKind kind) =>
            kind is ValueKind.Number or ValueKind.Money or ValueKind.Rate
                or ValueKind.Percent or ValueKind.Days or ValueKind.Hours
                or ValueKind.Months or ValueKind.Count or ValueKind.Year;

        /// <summary>
        /// These are the divisors that turn Money into a Rate: Money per count, day, hour or month.
        /// </summary>
        private static bool MoneyPerUnit(ValueKind kind) =>
            kind is ValueKind.Number or ValueKind.Days or ValueKind.Hours
                or ValueKind.Months;

        // A kind's family: its own kind when it is not numeric, otherwise
        // Number.
        private static ValueKind Family(ValueKind kind) =>
            IsNumericKind(kind) ? ValueKind.Number : kind;

        private void Report(ValidationSeverity severity, string code, string message)
        {
            // The path is the current segments joined by dots. In single-formula validation the
            // formula name is null.
            _diagnostics.Add(
                new ValidationDiagnostic(
                    severity,
                    code,
                    message,
                    string.Join('.', _segments),
                    _formulaName));
        }

        private void ReportAt(
            string segment,
            ValidationSeverity severity,
            string code,
            string message)
        {
            // The extra segment is pushed only for this one diagnostic, then popped, so the
            // caller's path is unchanged.
            _segments.Add(segment);
            try
            {
                Report(severity, code, message);
            }
            finally
            {
                _segments.RemoveAt(_segments.Count - 1);
            }
        }
    }
}
