/*
 * Checks the workbook printer, which maps names to cells, writes AND and OR as IF chains and needs
 * declared functions ordered before their users. Also checks the projector, which binds a
 * context's policies, slab tables and external values into plain Excel and yields 0/0 for inputs
 * that evaluation refuses, such as a value beyond a slab table's bands.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Export;
using Cydano.FormulaEngine.Parsing;

namespace Cydano.FormulaEngine.Tests;

public class ExportTests
{
    private static readonly ExcelWorkbookFunction[] Declared =
        [new("_Twice", FormulaParser.Parse("LAMBDA(x, x * 2)"))];

    /// <summary>
    /// B2# is a spill range; the storage form prints it as ANCHORARRAY(B2).
    /// </summary>
    private static string Cell(string name) => name switch { "a" => "A1", "s" => "B2#", "c" => "$C$3", _ => name };

    private static string Workbook(string canonical, bool storage = false) =>
        ExcelFormulaPrinter.PrintWorkbook(FormulaParser.Parse(canonical), Cell, functions: Declared, storage: storage);

    /// <summary>
    /// AND and OR print as IF chains, and the storage form adds the _xlfn. and _xlpm. prefixes.
    /// </summary>
    [Theory]
    [InlineData("a + c * b", false, "=A1+$C$3*b")]
    [InlineData("a AND b OR c", false, "=IF(IF(A1,b,FALSE),TRUE,$C$3)")]
    [InlineData("_Twice(a) + 1", false, "=_TWICE(A1)+1")]
    [InlineData("LET(x, a, f, LAMBDA(z, z * x), f(2))", false, "=LET(x,A1,f,LAMBDA(z,z*x),F(2))")]
    [InlineData("LET(x, s, SEQUENCE(x))", true, "=_xlfn.LET(_xlpm.x,_xlfn.ANCHORARRAY(B2),_xlfn.SEQUENCE(_xlpm.x))")]
    public void WorkbookPrintsCellsCallsAndBindings(string canonical, bool storage, string expected) =>
        Assert.Equal(expected, Workbook(canonical, storage));

    [Theory]
    [InlineData("LET(x, 1)", "LET has an invalid binding shape")]
    [InlineData("LET(A1, 1, A1)", "binding 0 must be a valid local reference name")]
    [InlineData("ISBLANK(a)", "'ISBLANK' is not a supported workbook calculation function")]
    public void WorkbookRefusesWhatExcelWouldReadOtherwise(string canonical, string message) =>
        Assert.Contains(message, Assert.Throws<FormulaPrintException>(() => Workbook(canonical)).Message);

    /// <summary>
    /// A function may call only functions listed before it, so the list with _Outer first fails and
    /// the reversed list prints.
    /// </summary>
    [Fact]
    public void WorkbookFunctionsMustBeDeclaredBeforeUse()
    {
        ExcelWorkbookFunction[] functions =
        [
            new("_Outer", FormulaParser.Parse("LAMBDA(x, _Inner(x))")),
            new("_Inner", FormulaParser.Parse("LAMBDA(y, y)")),
        ];

        Assert.Throws<FormulaPrintException>(() =>
            ExcelFormulaPrinter.PrintWorkbook(FormulaParser.Parse("_Outer(1)"), functions: functions));
        Assert.Equal("=_OUTER(1)",
            ExcelFormulaPrinter.PrintWorkbook(FormulaParser.Parse("_Outer(1)"), functions: [.. functions.Reverse()]));
    }

    /// <summary>
    /// Worked cases: the constant IF(1 &gt; 2, a, b) folds to b, and FLOOR becomes −CEILING(−x,1).
    /// ROUND checks that its digits are a whole number from 0 to 28, so 29 folds to 0/0, and an
    /// unknown table is 0/0.
    /// </summary>
    [Theory]
    [InlineData("POLICY(\"bonus\") * a", "=200*A1")]
    [InlineData("SLAB(\"flat\", a)", "=IF(IF(A1>=0,A1<100,FALSE),5,IF(A1>=100,9,0/0))")]
    [InlineData("SLAB(\"tax\", a)", "=0+IF(A1>0,0*(MIN(A1,1000)-0),0)+IF(A1>1000,0.1*(A1-1000),0)")]
    [InlineData("SLAB(\"capped\", a)", "=IF(A1>100,0/0,0+IF(A1>0,0.1*(MIN(A1,100)-0),0))")]
    [InlineData("SLAB(\"nope\", a)", "=0/0")]
    [InlineData("PRORATE(a, b, c)", "=IF($C$3>0,IF(b>=0,A1*b/$C$3,0/0),0/0)")]
    [InlineData("ROUND(a, b)", "=IF(b<0,0/0,IF(b>28,0/0,IF(b=CEILING(b,1),ROUND(A1,b),0/0)))")]
    [InlineData("ROUND(a, 29)", "=0/0")]
    [InlineData("FLOOR(a)", "=-CEILING(-A1,1)")]
    [InlineData("IF(1 > 2, a, b) AND WAGE(\"k\") > 0", "=IF(b,AWAGE>0,FALSE)")]
    public void ProjectionBindsContextDataIntoPlainExcel(string canonical, string expected)
    {
        // This resolver turns each external category into a reference named A plus the category,
        // so WAGE becomes AWAGE.
        var projected = ExcelFormulaProjector.Project(FormulaParser.Parse(canonical), EvaluationTests.Context(),
            (category, key) => new ReferenceNode("A" + category));

        Assert.Equal(expected, ExcelFormulaPrinter.PrintWorkbook(projected, Cell));
    }

    [Fact]
    public void ProjectionRefusesWhatItCannotBind()
    {
        // Without a resolver an external value cannot be bound, and an unbound parameter fails at
        // compile.
        Assert.Throws<FormulaPrintException>(() =>
            ExcelFormulaProjector.Project(FormulaParser.Parse("WAGE(\"k\")"), EvaluationTests.Context()));
        Assert.Throws<FormulaCompileException>(() =>
            ExcelFormulaProjector.Project(new ParameterNode("p", ValueKind.Number), EvaluationTests.Context()));
    }
}
