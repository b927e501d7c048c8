/*
 * Turns a formula tree into one Excel formula string. A visitor returns each node's text with a
 * precedence level, so parent operators add parentheses only where they are needed. Plain printing
 * refuses Excel-owned names and lowers PCT, CEIL and away-from-zero ROUND into Excel syntax.
 * Workbook printing limits calls to a fixed set, tracks LET and LAMBDA scopes, and can map
 * references and declared function names through caller delegates; it validates declared functions
 * in order, so each may call only earlier ones. Any unprintable shape throws FormulaPrintException
 * with a dotted path to the failing node.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Serialization;

namespace Cydano.FormulaEngine.Parsing;

/// <summary>Prints a canonical engine tree as one strict Excel formula.</summary>
public static class ExcelFormulaPrinter
{
    /// <summary>Prints plain Excel notation exactly.</summary>
    public static string Print(FormulaNode root, bool leadingEquals = true)
    {
        ArgumentNullException.ThrowIfNull(root);
        // A new Printer is built per call because it holds the segment path, the scope stack and
        // the depth counter.
        var text = new Printer().Render(root);
        return leadingEquals ? "=" + text : text;
    }

    /// <summary>Prints one calculation formula with declared workbook functions.</summary>
    public static string PrintWorkbook(FormulaNode root, Func<string, string>? reference = null,
        bool leadingEquals = true, IReadOnlyList<ExcelWorkbookFunction>? functions = null,
        bool storage = false, Func<string, string>? functionName = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Declared names are compared without regard to case; the set detects duplicates and later
        // lets references tell a not-yet-available declared function from an ordinary name.
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var function in functions ?? [])
        {
            // Each name must start with an underscore, obey the local binding-name rules and not
            // be a built-in workbook function; its expression must be a LAMBDA call.
            if (!Printer.ValidFunctionName(function.Name) || !all.Add(function.Name) || function.Expression is not FunctionNode { Name: "LAMBDA" })
                throw new FormulaPrintException("Workbook function declarations need unique local names and LAMBDA expressions.", "root");
        }

        // Each declaration is rendered only to validate it and the text is discarded. Its name
        // joins available afterwards, so with _a then _b, _b may call _a, but _a calling _b, or
        // itself, throws.
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var function in functions ?? [])
        {
            new Printer(true, declaredFunctions: available, allFunctionNames: all).Render(function.Expression);
            available.Add(function.Name);
        }

        // The root sees every declared function, plus the reference map, storage prefixes and name
        // mapping.
        var text = new Printer(true, reference, available, storage, null, functionName).Render(root);
        return leadingEquals ? "=" + text : text;
    }

    /// <summary>Attempts strict printing without substituting or storing text.</summary>
    public static bool TryPrint(FormulaNode root, bool leadingEquals, [NotNullWhen(true)] out string? text)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Only FormulaPrintException becomes false; other exception types still propagate.
        try { text = Print(root, leadingEquals); return true; }
        catch (FormulaPrintException) { text = null; return false; }
    }

    /// <summary>
    /// workbook turns on the restricted function set and scopes; reference maps unbound names;
    /// storage adds _xlfn. and _xlpm. prefixes; allFunctionNames lets forward uses of declared
    /// functions be detected.
    /// </summary>
    private sealed class Printer(bool workbook = false, Func<string, string>? reference = null,
            IReadOnlySet<string>? declaredFunctions = null, bool storage = false,
            IReadOnlySet<string>? allFunctionNames = null, Func<string, string>? functionName = null)
        : IFormulaNodeVisitor<Printer.Rendered>
    {
        /// <summary>
        /// Nesting is counted by both Visit and Flatten; going past this limit refuses the formula.
        /// </summary>
        private const int MaxDepth = 200;
        /// <summary>
        /// A higher level binds tighter. A child whose level is lower than its parent requires
        /// parentheses, while negative numbers and unary minus sit at PrefixLevel.
        /// </summary>
        private const int ComparisonLevel = 1, AdditiveLevel = 2, MultiplicativeLevel = 3,
            PercentLevel = 4, PrefixLevel = 5, PrimaryLevel = 6;
        private static readonly HashSet<string> WorkbookFunctions = new(StringComparer.Ordinal)
        {"IF","MIN","MAX","ROUND","CEIL","PCT","ABS","INDEX","HSTACK","VSTACK","LET","LAMBDA","REDUCE","SEQUENCE","IFERROR","ISERROR","ISNUMBER","CHOOSE"};
        /// <summary>
        /// In storage mode these names get an _xlfn. prefix unless a local binding shadows them.
        /// </summary>
        private static readonly HashSet<string> FutureFunctions = new(StringComparer.Ordinal)
        {"LET","LAMBDA","REDUCE","SEQUENCE","HSTACK","VSTACK"};

        /// <summary>
        /// Child labels from the root down, joined with dots in errors, for example
        /// "root.left.args[0]".
        /// </summary>
        private readonly List<string> _segments = [];
        /// <summary>
        /// One set per open LET or LAMBDA, innermost on top; a name is bound if any open scope
        /// holds it, ignoring case.
        /// </summary>
        private readonly Stack<HashSet<string>> _bindings = new();
        private int _depth;

        internal string Render(FormulaNode root) => Visit(root, "root").Text;

        /// <summary>
        /// A negative number reports PrefixLevel, so as a right operand it prints wrapped, as in
        /// 2-(-3).
        /// </summary>
        public Rendered VisitNumber(NumberNode node)
            => new(DecimalCanonical.Format(node.Value), node.Value < 0 ? PrefixLevel : PrimaryLevel);
        public Rendered VisitBoolean(BooleanNode node)
            => new(node.Value ? "TRUE" : "FALSE", PrimaryLevel);
        /// <summary>
        /// Embedded quotes are doubled, so a"b prints as "a""b".
        /// </summary>
        public Rendered VisitText(TextNode node)
            => new("\"" + node.Value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"",
                PrimaryLevel);
        public Rendered VisitReference(ReferenceNode node)
        {
            // A declared function that is not yet available and not shadowed by a local is refused
            // as a forward reference.
            if (workbook && !IsBound(node.Name) && allFunctionNames?.Contains(node.Name) == true
                && declaredFunctions?.Contains(node.Name) != true)
                throw Refuse($"Workbook function '{node.Name}' is not declared before this reference");
            var structured = workbook && !IsBound(node.Name) && declaredFunctions?.Contains(node.Name) == true;
            var printedName = structured ? DeclaredName(node.Name)
                : workbook && reference != null && !IsBound(node.Name) ? reference(node.Name) : node.Name;
            // The printed text must be an identifier, or, in workbook mode with a reference
            // delegate, an address such as A1, $B$2, A1:C3 or the spill form A1#.
            if (!IsIdentifier(printedName) && (!workbook || reference is null || !IsWorkbookAddress(printedName)))
                throw Refuse($"Reference '{printedName}' is not an identifier, so it has no Excel text form");
            if (IsReservedWord(printedName))
                throw Refuse($"Reference '{printedName}' is a reserved word in Excel syntax");
            // In storage mode a bound local gets _xlpm., and a spill such as A1# becomes
            // _xlfn.ANCHORARRAY(A1).
            var text = storage && IsBound(node.Name) ? $"_xlpm.{printedName}"
                : storage && printedName.EndsWith('#')
                ? $"_xlfn.ANCHORARRAY({printedName[..^1]})" : printedName;
            return new(text, PrimaryLevel);
        }
        public Rendered VisitParameter(ParameterNode node)
            => throw Refuse($"Parameter slot '{node.Name}' has no Excel text form; bind or alias it first");

        public Rendered VisitUnary(UnaryNode node)
        {
            var operand = Visit(node.Operand, "operand");
            // NOT prints as a call and needs no wrapping; unary minus wraps looser operands, as in
            // -(a+b).
            return node.Operator == UnaryOperator.Not
                ? new("NOT(" + operand.Text + ")", PrimaryLevel)
                : new("-" + Wrap(operand, PrefixLevel), PrefixLevel);
        }

        public Rendered VisitBinary(BinaryNode node)
        {
            if (node.Operator is BinaryOperator.And or BinaryOperator.Or)
            {
                // Plain mode prints AND or OR calls. Workbook mode rewrites a AND b to
                // IF(a,b,FALSE) and a OR b to IF(a,TRUE,b).
                if (!workbook) return LogicalCall(node);
                var left = Visit(node.Left, "left").Text;
                var right = Visit(node.Right, "right").Text;
                return new(Call("IF", node.Operator != BinaryOperator.And
                    ? [left, "TRUE", right] : [left, right, "FALSE"]), PrimaryLevel);
            }
            var level = Level(node.Operator);
            var leftOperand = Visit(node.Left, "left");
            var rightOperand = Visit(node.Right, "right");
            // The left operand is wrapped when it binds looser than the operator, and a comparison
            // under a comparison is wrapped as well, as in (a=b)=c.
            var leftText = leftOperand.Level < level || (level == ComparisonLevel && leftOperand.Level == ComparisonLevel)
                ? "(" + leftOperand.Text + ")" : leftOperand.Text;
            // Operators group left to right, so an equal-level right operand keeps its grouping
            // with parentheses, as in a-(b-c); prefix-level operands are wrapped too, as in
            // a*(-b).
            var rightText = rightOperand.Level <= level || rightOperand.Level == PrefixLevel
                ? "(" + rightOperand.Text + ")" : rightOperand.Text;
            return new(leftText + Symbol(node.Operator) + rightText, level);
        }

        public Rendered VisitFunction(FunctionNode node)
        {
            if (workbook)
            {
                if (!WorkbookFunctions.Contains(node.Name) && !IsBound(node.Name)
                    && declaredFunctions?.Contains(node.Name) != true)
                    throw Refuse($"'{node.Name}' is not a supported workbook calculation function");
                // LET and LAMBDA go straight to Binding and skip the lowering and arity checks
                // below.
                if (node.Name is "LET" or "LAMBDA") return Binding(node);
            }
            // The arity checks below run only after Raise declines the node.
            if (Raise(node) is { } lifted) return lifted;
            if (!workbook && ExcelCallLowering.IsExcelOwned(node.Name))
                throw Refuse($"'{node.Name}' is an Excel-owned name that the surface lowers or refuses, so printing it would not read back");
            if (!IsIdentifier(node.Name)) throw Refuse($"Function name '{node.Name}' is not an identifier");
            if (node.Name == "FLOOR" && node.Arguments.Count == 2)
                throw Refuse("FLOOR with a significance has no Excel text form in this dialect");
            if (node.Name == "IF" && node.Arguments.Count != 3)
                throw Refuse($"IF with {node.Arguments.Count} argument(s) has no Excel text form");
            if (node.Name == "RATE" && node.Arguments.Count != 1)
                throw Refuse($"RATE with {node.Arguments.Count} argument(s) has no Excel text form");
            return new(Call(TargetName(node.Name), Arguments(node)), PrimaryLevel);
        }

        private bool IsBound(string name) => _bindings.Any(scope => scope.Contains(name));
        /// <summary>
        /// A local name shadows both declared and built-in functions. A declared function prints
        /// under its mapped name, and in storage mode a future function such as LET gains _xlfn.
        /// while a local gains _xlpm.
        /// </summary>
        private string TargetName(string name)
        {
            if (!IsBound(name)) { if (workbook && declaredFunctions?.Contains(name) == true) return DeclaredName(name);
                return storage && FutureFunctions.Contains(name) ? "_xlfn." + name : name; }
            return storage ? "_xlpm." + name : name;
        }
        private string DeclaredName(string name)
        {
            // The mapped name is validated again, so a mapping cannot produce an illegal local
            // name.
            var printed = functionName?.Invoke(name) ?? name;
            if (!ValidFunctionName(printed))
                throw Refuse($"Workbook function name '{printed}' is not a valid local name");
            return printed;
        }
        internal static bool ValidFunctionName(string name)
            => name.StartsWith('_') && IsBindingName(name) && !WorkbookFunctions.Contains(name.ToUpperInvariant());
        private Rendered Binding(FunctionNode node)
        {
            var isLambda = node.Name == "LAMBDA";
            // LAMBDA needs at least a body. LET needs an odd count of at least three, made of name
            // and value pairs plus a body; LET(x,1,x+1) has three.
            if (isLambda ? node.Arguments.Count < 1 : node.Arguments.Count < 3 || node.Arguments.Count % 2 == 0)
                throw Refuse($"{node.Name} has an invalid binding shape");
            // The scope is pushed before any value is visited, and the finally block pops it even
            // when a refusal is thrown.
            var scope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _bindings.Push(scope);
            try
            {
                var arguments = new List<string>();
                // The step is 1 over LAMBDA parameters and 2 over LET pairs; the last argument is
                // always the body.
                for (var index = 0; index < node.Arguments.Count - 1; index += isLambda ? 1 : 2)
                {
                    if (node.Arguments[index] is not ReferenceNode slot || !IsBindingName(slot.Name))
                        throw Refuse($"{node.Name} binding {index} must be a valid local reference name");
                    if (scope.Contains(slot.Name)) throw Refuse($"{node.Name} repeats local name '{slot.Name}'");
                    arguments.Add(storage ? "_xlpm." + slot.Name : slot.Name);
                    // The value is visited before its name joins the scope, so it sees only
                    // earlier names.
                    if (!isLambda) arguments.Add(Visit(node.Arguments[index + 1], $"args[{index + 1}]").Text);
                    scope.Add(slot.Name);
                }
                var body = node.Arguments.Count - 1;
                arguments.Add(Visit(node.Arguments[body], $"args[{body}]").Text);
                return new(Call(TargetName(node.Name), arguments), PrimaryLevel);
            }
            finally { _ = _bindings.Pop(); }
        }
        /// <summary>
        /// Local names exclude R, C, A1-style names such as AB12 and R1C1-style names such as R2C3,
        /// so they cannot read as cell addresses.
        /// </summary>
        private static bool IsBindingName(string name) => IsIdentifier(name) && !IsReservedWord(name)
            && !name.Equals("R", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("C", StringComparison.OrdinalIgnoreCase)
            && !Regex.IsMatch(name, "^[A-Za-z]{1,3}[1-9][0-9]*$")
            && !Regex.IsMatch(name, "^[Rr][1-9][0-9]*[Cc][1-9][0-9]*$");
        /// <summary>
        /// Accepts optional $ signs before the column and row, followed by an optional spill # or a
        /// :range end.
        /// </summary>
        private static bool IsWorkbookAddress(string name)
            => Regex.IsMatch(name, @"^\$?[A-Za-z]{1,3}\$?[1-9][0-9]*(?:#|:\$?[A-Za-z]{1,3}\$?[1-9][0-9]*)?$");
        /// <summary>
        /// Rewrites engine functions as Excel syntax: PCT(x) becomes x% with x wrapped below
        /// PrefixLevel, CEIL(x) becomes CEILING(x,1), and away-from-zero ROUND becomes ROUNDUP.
        /// Other shapes return null.
        /// </summary>
        private Rendered? Raise(FunctionNode node)
        {
            switch (node.Name)
            {
                case "PCT" when node.Arguments.Count == 1:
                    return new Rendered(Wrap(Visit(node.Arguments[0], "args[0]"), PrefixLevel) + "%", PercentLevel);
                case "CEIL" when node.Arguments.Count == 1:
                {
                    var value = Visit(node.Arguments[0], "args[0]");
                    return new Rendered(Call("CEILING", [value.Text, "1"]), PrimaryLevel);
                }
                case "ROUND" when node.Arguments.Count == 3 && node.Arguments[2] is TextNode { Value: RoundingModes.AwayFromZero }:
                {
                    var value = Visit(node.Arguments[0], "args[0]");
                    var decimals = Visit(node.Arguments[1], "args[1]");
                    return new Rendered(Call("ROUNDUP", [value.Text, decimals.Text]), PrimaryLevel);
                }
                default:
                    return null;
            }
        }
        private Rendered LogicalCall(BinaryNode node)
        {
            var operands = new List<string>();
            Flatten(node, node.Operator, operands);
            return new(Call(node.Operator == BinaryOperator.And ? "AND" : "OR", operands), PrimaryLevel);
        }
        /// <summary>
        /// Walks a left-nested chain of the same operator, so (a AND b) AND c prints as AND(a,b,c);
        /// a right-nested chain stays a nested call.
        /// </summary>
        private void Flatten(BinaryNode node, BinaryOperator op, List<string> operands)
        {
            if (node.Left is BinaryNode { Operator: var childOperator } child && childOperator == op)
            {
                _segments.Add("left");
                _depth++;
                try { RequireDepth(); Flatten(child, op, operands); }
                finally { _depth--; _segments.RemoveAt(_segments.Count - 1); }
            }
            else operands.Add(Visit(node.Left, "left").Text);
            operands.Add(Visit(node.Right, "right").Text);
        }
        private List<string> Arguments(FunctionNode node)
        {
            List<string> result = new(node.Arguments.Count);
            for (var index = 0; index < node.Arguments.Count; index++)
                result.Add(Visit(node.Arguments[index], $"args[{index}]").Text);
            return result;
        }

        /// <summary>
        /// Refuse reads the path before the finally block pops it, so errors name the failing node.
        /// </summary>
        private Rendered Visit(FormulaNode node, string segment)
        {
            _segments.Add(segment);
            _depth++;
            try { RequireDepth(); return node.Accept(this); }
            finally { _depth--; _segments.RemoveAt(_segments.Count - 1); }
        }
        private void RequireDepth()
        {
            if (_depth > MaxDepth) throw Refuse("Formula is nested too deeply to print");
        }
        /// <summary>
        /// Arguments are joined with commas and no spaces.
        /// </summary>
        private static string Call(string name, List<string> arguments)
            => name + "(" + string.Join(',', arguments) + ")";
        private static string Wrap(Rendered child, int required) => child.Level >= required ? child.Text : "(" + child.Text + ")";
        private static bool IsIdentifier(string name)
        {
            if (name.Length == 0 || (!char.IsAsciiLetter(name[0]) && name[0] != '_')) return false;
            foreach (var character in name.AsSpan())
                if (!char.IsAsciiLetterOrDigit(character) && character != '_') return false;
            return true;
        }
        private static bool IsReservedWord(string name)
        {
            var upper = name.ToUpperInvariant();
            return upper is "AND" or "OR" or "NOT" or "TRUE" or "FALSE";
        }
        private static int Level(BinaryOperator op) => op switch
        {
            BinaryOperator.Add or BinaryOperator.Subtract => AdditiveLevel,
            BinaryOperator.Multiply or BinaryOperator.Divide => MultiplicativeLevel,
            _ => ComparisonLevel,
        };
        /// <summary>
        /// And and Or never reach this switch, because VisitBinary handles them first.
        /// </summary>
        private static string Symbol(BinaryOperator op) => op switch
        {
            BinaryOperator.Add => "+", BinaryOperator.Subtract => "-", BinaryOperator.Multiply => "*",
            BinaryOperator.Divide => "/", BinaryOperator.Equal => "=", BinaryOperator.NotEqual => "<>",
            BinaryOperator.GreaterThan => ">", BinaryOperator.GreaterThanOrEqual => ">=",
            BinaryOperator.LessThan => "<", BinaryOperator.LessThanOrEqual => "<=",
            _ => throw new InvalidOperationException($"{op} prints as a call, not an operator."),
        };
        private FormulaPrintException Refuse(string message)
        {
            var path = string.Join('.', _segments);
            return new FormulaPrintException(path + ": " + message + ".", path);
        }

        /// <summary>
        /// Level is one of the precedence constants above.
        /// </summary>
        internal readonly record struct Rendered(string Text, int Level);
    }
}
