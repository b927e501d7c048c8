/*
 * Builds one evaluation context, then takes a canonical formula through parsing, validation
 * against a schema naming the same inputs, compilation and fully traced evaluation. Validation
 * only prints its diagnostics, and evaluation runs either way. Excel text is then parsed and
 * printed back, and a second formula is projected against the context into a workbook formula.
 */
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Compilation;
using Cydano.FormulaEngine.Evaluation;
using Cydano.FormulaEngine.Export;
using Cydano.FormulaEngine.Parsing;
using Cydano.FormulaEngine.Validation;

// The host's own data for one evaluation.
var context = new EvaluationContext
{
    Values = new Dictionary<string, FormulaValue> { ["salary"] = FormulaValue.Of(3000m, ValueKind.Money) },
    Policies = new Dictionary<string, PolicyValue>
    {
        ["bonus"] = new(FormulaValue.Of(200m, ValueKind.Money), resolvedLevel: "COMPANY", version: "v1"),
    },
    Rates = new Dictionary<string, decimal> { ["bonus_share"] = 0.5m },
    Quantities = new Dictionary<string, decimal> { ["units"] = 3m },
    SlabTables = new Dictionary<string, SlabTable>
    {
        ["tax"] = new("tax", SlabMode.Marginal, SlabValueKind.Rate,
            [new SlabBand(0m, 1000m, 0m), new SlabBand(1000m, null, 0.1m)]),
    },
    Dates = new Dictionary<string, DateOnly>
    {
        ["start"] = new(2026, 11, 1),
        ["end"] = new(2026, 11, 15),
    },
};

// Canonical text: parse, validate against what the host declares, compile, evaluate with a trace.
var formula = FormulaParser.Parse(
    "ROUND(PRORATE(salary, DAYS_INCLUSIVE(\"start\", \"end\"), 30) - SLAB(\"tax\", salary)"
    + " + POLICY(\"bonus\") * RATE(\"bonus_share\") * QTY(\"units\"), 2)");
// Kinds are declared only for references and policies; rates, quantities and dates are checked by
// name alone.
var schema = new ValidationSchema
{
    References = new Dictionary<string, ValueKind> { ["salary"] = ValueKind.Money },
    Policies = new Dictionary<string, ValueKind> { ["bonus"] = ValueKind.Money },
    Rates = new HashSet<string> { "bonus_share" },
    Quantities = new HashSet<string> { "units" },
    SlabTables = new Dictionary<string, SlabTableSignature> { ["tax"] = new(SlabMode.Marginal, SlabValueKind.Rate) },
    Dates = new HashSet<string> { "start", "end" },
};
var validation = FormulaValidator.Validate(formula, schema);
Console.WriteLine($"Valid: {validation.IsValid}");
foreach (var diagnostic in validation.Diagnostics)
    Console.WriteLine($"  {diagnostic}");

// Traced by hand: 3000 prorated over 15 of 30 days is 1500, the marginal tax on 3000 is 0.1 ×
// (3000 − 1000) = 200, and the bonus is 200 × 0.5 × 3 = 300, giving 1600.
var result = FormulaCompiler.Compile(formula).Evaluate(context, TraceVerbosity.Full, formulaVersion: "1");
Console.WriteLine($"Value: {result.Value}");
foreach (var entry in result.Trace!.Entries)
    Console.WriteLine($"  {entry.Kind} {entry.Name} = {entry.Value}{(entry.Detail is null ? "" : $" ({entry.Detail})")}");

// Excel text reads into the same tree and prints back.
var excel = ExcelFormulaParser.Parse("=IF(AND(units>2,NOT(salary<1000)),CEILING(salary*1.5,1),ROUNDUP(salary/3,2))");
// AND, NOT, CEILING(x,1) and ROUNDUP lower to engine nodes that print back as the same calls.
Console.WriteLine($"Excel: {ExcelFormulaPrinter.Print(excel)}");

// The projection binds the context's policy and slab table, leaving a plain workbook formula.
var projected = ExcelFormulaProjector.Project(FormulaParser.Parse("SLAB(\"tax\", salary) + POLICY(\"bonus\")"), context);
// The mapper sends salary to B2 and keeps every other name as it is.
Console.WriteLine($"Workbook: {ExcelFormulaPrinter.PrintWorkbook(projected, name => name == "salary" ? "B2" : name)}");
