/*
 * Implements the operations that compiled formula delegates call at run time: context lookups,
 * arithmetic, comparisons, condition checks, rounding, proration and day counts. Operand kinds are
 * checked, mostly through RequireNumber and RequireText. Type mismatches, missing keys, decimal
 * overflow and out-of-range arguments are raised as FormulaEvaluationException. When a
 * TraceCollector is passed, lookups record entries through Read and computed results through
 * Intermediate, which keeps them only at Full verbosity. A null collector turns tracing off.
 */
using System.Globalization;
using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Evaluation;

namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// Shared semantics used by the compiled delegates. Keeping the rules in one place guarantees the
/// three runtimes agree — the same behaviour never appears in two engines.
/// </summary>
internal static class RuntimeOps
{
    /// <summary>
    /// The name arrives as a plain string rather than a FormulaValue, so it gets no kind check. A
    /// hit is traced as an Input read, and the stored value is returned unchanged.
    /// </summary>
    internal static FormulaValue GetValue(EvaluationContext context, string name, TraceCollector? trace)
    {
        if (!context.Values.TryGetValue(name, out var value))
        {
            throw new FormulaEvaluationException($"Reference '{name}' was not found in the context values.");
        }

        trace?.Read(TraceEntryKind.Input, name, value);
        return value;
    }

    /// <summary>
    /// The code is itself a formula value and must be text. The amount found is wrapped as a Number
    /// value before it is traced and returned.
    /// </summary>
    internal static FormulaValue Quantity(EvaluationContext context, FormulaValue code, TraceCollector? trace)
    {
        var quantityCode = RequireText(code, "QTY code");
        if (!context.Quantities.TryGetValue(quantityCode, out var amount))
        {
            throw new FormulaEvaluationException($"Quantity '{quantityCode}' was not found in the context quantities.");
        }

        var value = FormulaValue.Of(amount, ValueKind.Number);
        trace?.Read(TraceEntryKind.Quantity, quantityCode, value);
        return value;
    }

    /// <summary>
    /// The reading's stored value is returned as is, with no Number wrap, so a policy can yield
    /// whatever kind the context holds.
    /// </summary>
    internal static FormulaValue Policy(EvaluationContext context, FormulaValue key, TraceCollector? trace)
    {
        var policyKey = RequireText(key, "POLICY key");
        if (!context.Policies.TryGetValue(policyKey, out var reading))
        {
            throw new FormulaEvaluationException($"Policy '{policyKey}' was not found in the context policies.");
        }

        // Trace detail lists only the parts that are present. For example, a level of 2 with no
        // version gives "level=2", and with neither part the detail is null.
        var detail = (reading.ResolvedLevel, reading.Version) switch
        {
            ({ } level, { } version) => $"level={level}; version={version}",
            ({ } level, null) => $"level={level}",
            (null, { } version) => $"version={version}",
            _ => null,
        };
        trace?.Read(TraceEntryKind.Policy, policyKey, reading.Value, detail);
        return reading.Value;
    }

    /// <summary>
    /// Same shape as Quantity, but it reads the rates table and traces a Rate entry. The rate is
    /// wrapped as ValueKind.Number, not ValueKind.Rate.
    /// </summary>
    internal static FormulaValue Rate(EvaluationContext context, FormulaValue code, TraceCollector? trace)
    {
        var rateCode = RequireText(code, "RATE code");
        if (!context.Rates.TryGetValue(rateCode, out var rate))
        {
            throw new FormulaEvaluationException($"Rate '{rateCode}' was not found in the context rates.");
        }

        var value = FormulaValue.Of(rate, ValueKind.Number);
        trace?.Read(TraceEntryKind.Rate, rateCode, value);
        return value;
    }

    /// <summary>
    /// Resolves keys through the caller-supplied resolver. The category string appears in error
    /// messages and in the trace detail, and it is passed to the resolver with the key.
    /// </summary>
    internal static FormulaValue External(
        EvaluationContext context, string category, FormulaValue key, TraceCollector? trace)
    {
        // The key is checked as text before the resolver is checked, so a non-text key fails with
        // a type error even when the context has no resolver.
        var externalKey = RequireText(key, $"{category} key");
        if (context.ExternalResolver is null)
        {
            throw new FormulaEvaluationException(
                $"{category}('{externalKey}') requires an external resolver, but the context has none.");
        }

        var value = context.ExternalResolver(category, externalKey);
        // An unset result from the resolver means the value is unknown and fails the evaluation
        // instead of flowing on as a value.
        if (value.Kind == ValueKind.Any)
        {
            throw new FormulaEvaluationException(
                $"The external resolver returned no value for {category}('{externalKey}').");
        }

        // The trace name is the key alone; the category goes into the detail.
        trace?.Read(TraceEntryKind.External, externalKey, value, $"category={category}");
        return value;
    }

    /// <summary>
    /// Finds a slab table by name and dispatches on its mode. Marginal sums a rate over each band's
    /// slice of the input. Any other mode picks the single band that contains the input.
    /// </summary>
    internal static FormulaValue Slab(EvaluationContext context, FormulaValue table, FormulaValue input,
        TraceCollector? trace)
    {
        var slabName = RequireText(table, "SLAB table name");
        if (!context.SlabTables.TryGetValue(slabName, out var slab))
        {
            throw new FormulaEvaluationException($"Slab table '{slabName}' was not found in the context slab tables.");
        }

        // The input is checked after the table lookup, so a missing table is reported before a
        // non-numeric input.
        var value = RequireNumber(input, "SLAB input");
        var (result, detail) = slab.Mode == SlabMode.Marginal
            ? SlabMarginal(slab, slabName, value)
            : SlabLookup(slab, slabName, value);
        var output = FormulaValue.Of(result, ValueKind.Number);
        trace?.Read(TraceEntryKind.Slab, slabName, output, detail);
        return output;
    }

    /// <summary>
    /// Scans the bands in list order and uses the first one whose half-open range From &lt;= value
    /// &lt; To contains the input; a null To means no upper limit. Nothing here sorts the bands or
    /// checks them for overlap, so when bands overlap the earlier one wins.
    /// </summary>
    private static (decimal Result, string Detail) SlabLookup(SlabTable slab, string name, decimal value)
    {
        for (var i = 0; i < slab.Bands.Count; i++)
        {
            var band = slab.Bands[i];
            // Example: with bands 0..100 and 100..open, the value 100 skips the first band because
            // To is exclusive, and it matches the second.
            if (value < band.From || (band.To is { } to && value >= to))
            {
                continue;
            }

            decimal result;
            try
            {
                // An Amount table returns the band value itself. Otherwise the band value is a
                // rate applied to the whole input, so rate 0.05 on 250 gives 12.50.
                result = slab.ValueKind == SlabValueKind.Amount ? band.Value : band.Value * value;
            }
            catch (OverflowException)
            {
                throw new FormulaEvaluationException("Decimal overflow in 'SLAB'.");
            }

            // The detail records the band index, its bounds (an open upper bound shows as "open"),
            // the value kind and the band value.
            var bound = band.To?.ToString(CultureInfo.InvariantCulture) ?? "open";
            return (result,
                Invariant($"band[{i}] {band.From}..{bound} {slab.ValueKind} {band.Value}"));
        }

        // Reached when no band contains the value, for example below the first band's From or
        // inside a gap between bands.
        throw new FormulaEvaluationException(
            Invariant($"Value {value} falls outside every band of slab table '{name}' — band gaps are never silently zero."));
    }

    /// <summary>
    /// Computes a progressive total: each band adds its rate times the part of the input between
    /// its From and the smaller of the input and its To. The bands are walked in list order.
    /// coveredTo tracks the upper edge reached so far, so the method can detect gaps the input
    /// crosses and inputs above the last bounded band.
    /// </summary>
    private static (decimal Result, string Detail) SlabMarginal(SlabTable slab, string name, decimal value)
    {
        if (slab.ValueKind != SlabValueKind.Rate)
        {
            throw new FormulaEvaluationException(
                $"Slab table '{name}' is marginal but its band values are amounts; marginal tables must use rates.");
        }

        decimal result = 0m;
        var applied = 0;
        // Reads Bands[0], so this path expects at least one band. Coverage starts at the first
        // band's lower edge, not at zero.
        var coveredTo = slab.Bands[0].From;

        foreach (var band in slab.Bands)
        {
            // A gap fails only when the input reaches past the covered edge. With bands 0..100 and
            // 150..open, input 80 passes but input 120 throws here, because 150 > 100 and 120 >
            // 100.
            if (band.From > coveredTo && value > coveredTo)
            {
                throw new FormulaEvaluationException(
                    Invariant($"Value {value} spans the gap {coveredTo}..{band.From} in marginal slab table '{name}' — band gaps are never silently zero."));
            }

            // The comparison is strict, so an input equal to a band's From adds nothing from that
            // band and is not counted in applied.
            if (value > band.From)
            {
                try
                {
                    // Example: rates 0.1 on 0..100 and 0.2 on 100..open with input 150 give
                    // 0.1×100 + 0.2×50 = 20.0.
                    var upper = band.To is { } to ? Math.Min(value, to) : value;
                    result += band.Value * (upper - band.From);
                }
                catch (OverflowException)
                {
                    throw new FormulaEvaluationException("Decimal overflow in 'SLAB'.");
                }

                applied++;
            }

            // The walk stops at the first open band, and bands listed after it are never visited.
            if (band.To is null)
            {
                coveredTo = value; // the open band covers everything above its lower bound
                break;
            }

            // A bounded band moves the covered edge to its To even when the input lies below it.
            // This is what lets the next iteration notice a gap.
            coveredTo = band.To.Value;
        }

        // Without an open band, an input above the last To is rejected rather than left partly
        // uncharged. After an open band, coveredTo equals the input, so this check cannot fire.
        if (value > coveredTo)
        {
            throw new FormulaEvaluationException(
                Invariant($"Value {value} exceeds the coverage of marginal slab table '{name}' (bounded at {coveredTo})."));
        }

        // The detail gives only how many bands contributed, not their individual amounts.
        return (result, Invariant($"marginal over {applied} band(s)"));
    }

    /// <summary>
    /// Add, Subtract and Multiply all go through Arithmetic, which requires two numbers and turns
    /// decimal overflow into an evaluation error.
    /// </summary>
    internal static FormulaValue Add(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Arithmetic("add", left, right, static (l, r) => l + r, trace);

    internal static FormulaValue Subtract(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Arithmetic("subtract", left, right, static (l, r) => l - r, trace);

    internal static FormulaValue Multiply(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Arithmetic("multiply", left, right, static (l, r) => l * r, trace);

    /// <summary>
    /// Both operands are checked before the zero test, so a type error on either side is reported
    /// ahead of division by zero. Arithmetic then repeats the checks and performs the division.
    /// </summary>
    internal static FormulaValue Divide(FormulaValue left, FormulaValue right, TraceCollector? trace)
    {
        RequireNumber(left, "Operator 'divide'");
        // The comparison is by decimal value, so 0.00 also counts as zero.
        if (RequireNumber(right, "Operator 'divide'") == 0m)
        {
            throw new FormulaEvaluationException("Division by zero.");
        }

        return Arithmetic("divide", left, right, static (l, r) => l / r, trace);
    }

    /// <summary>
    /// Decimal negation cannot overflow because the decimal range is symmetric, so no overflow
    /// handling is needed.
    /// </summary>
    internal static FormulaValue Negate(FormulaValue operand, TraceCollector? trace)
    {
        var value = FormulaValue.Of(-RequireNumber(operand, "Operator 'negate'"), ValueKind.Number);
        trace?.Intermediate("negate", value);
        return value;
    }

    /// <summary>
    /// The role string names the operator in type errors, for example "Operator 'add' requires a
    /// number but got Text."
    /// </summary>
    private static FormulaValue Arithmetic(string op, FormulaValue left, FormulaValue right,
        Func<decimal, decimal, decimal> apply, TraceCollector? trace)
    {
        var role = $"Operator '{op}'";
        var l = RequireNumber(left, role);
        var r = RequireNumber(right, role);
        decimal result;
        try
        {
            result = apply(l, r);
        }
        catch (OverflowException)
        {
            throw new FormulaEvaluationException($"Decimal overflow in '{op}'.");
        }

        // The result is tagged Number whatever the operand kinds were, so two Rate values
        // multiplied give a Number.
        var value = FormulaValue.Of(result, ValueKind.Number);
        trace?.Intermediate(op, value);
        return value;
    }

    internal static FormulaValue CompareEqual(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Equality("equal", left, right, negate: false, trace);

    internal static FormulaValue CompareNotEqual(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Equality("notEqual", left, right, negate: true, trace);

    internal static FormulaValue CompareGreater(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Ordering("greaterThan", left, right, static c => c > 0, trace);

    internal static FormulaValue CompareGreaterOrEqual(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Ordering("greaterThanOrEqual", left, right, static c => c >= 0, trace);

    internal static FormulaValue CompareLess(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Ordering("lessThan", left, right, static c => c < 0, trace);

    internal static FormulaValue CompareLessOrEqual(FormulaValue left, FormulaValue right, TraceCollector? trace) =>
        Ordering("lessThanOrEqual", left, right, static c => c <= 0, trace);

    /// <summary>
    /// Values compare only within one family: numeric with numeric, boolean with boolean, text with
    /// text, and date with date. Any other pairing, such as text against a number, throws instead
    /// of returning false.
    /// </summary>
    private static FormulaValue Equality(string op, FormulaValue left, FormulaValue right, bool negate,
        TraceCollector? trace)
    {
        bool equal;
        if (left.IsNumeric && right.IsNumeric)
        {
            // Numeric values compare by decimal value, so any two kinds that IsNumeric accepts can
            // be mixed, and 1.0 equals 1.
            equal = left.AsDecimal() == right.AsDecimal();
        }
        else if (left.Kind == ValueKind.Boolean && right.Kind == ValueKind.Boolean)
        {
            equal = left.AsBoolean() == right.AsBoolean();
        }
        else if (left.Kind == ValueKind.Text && right.Kind == ValueKind.Text)
        {
            // The comparison is ordinal, so case and culture matter: "a" and "A" are not equal.
            equal = string.Equals(left.AsText(), right.AsText(), StringComparison.Ordinal);
        }
        else if (left.Kind == ValueKind.Date && right.Kind == ValueKind.Date)
        {
            equal = left.AsDate() == right.AsDate();
        }
        else
        {
            throw new FormulaEvaluationException($"Operator '{op}' cannot compare {left.Kind} with {right.Kind}.");
        }

        // Negation happens after the kind checks, so notEqual throws on mismatched kinds just as
        // equal does.
        var value = FormulaValue.Of(negate ? !equal : equal);
        trace?.Intermediate(op, value);
        return value;
    }

    /// <summary>
    /// Only numbers and dates have an order; booleans and text are rejected. The accept delegate
    /// turns the CompareTo sign into the result, for example greaterThan accepts c &gt; 0.
    /// </summary>
    private static FormulaValue Ordering(string op, FormulaValue left, FormulaValue right,
        Func<int, bool> accept, TraceCollector? trace)
    {
        int comparison;
        if (left.IsNumeric && right.IsNumeric)
        {
            comparison = left.AsDecimal().CompareTo(right.AsDecimal());
        }
        else if (left.Kind == ValueKind.Date && right.Kind == ValueKind.Date)
        {
            comparison = left.AsDate().CompareTo(right.AsDate());
        }
        else
        {
            throw new FormulaEvaluationException(
                $"Operator '{op}' requires two numbers or two dates but got {left.Kind} and {right.Kind}.");
        }

        var value = FormulaValue.Of(accept(comparison));
        trace?.Intermediate(op, value);
        return value;
    }

    // ----- Conditions -----

    /// <summary>Reads an <c>if</c>/<c>when</c> condition, which must be boolean.</summary>
    internal static bool Condition(FormulaValue value)
    {
        // No coercion is applied: a number or text value is never read as true or false.
        if (value.Kind != ValueKind.Boolean)
        {
            throw new FormulaEvaluationException($"A condition must be a boolean but got {value.Kind}.");
        }

        return value.AsBoolean();
    }

    /// <summary>Logical operands remain boolean even when short-circuit evaluation skips one side.</summary>
    internal static FormulaValue EnsureBoolean(FormulaValue value)
    {
        // The value is returned unchanged so callers can wrap an operand inline.
        if (value.Kind != ValueKind.Boolean)
        {
            throw new FormulaEvaluationException($"A logical operand must be a boolean but got {value.Kind}.");
        }

        return value;
    }

    /// <summary>
    /// Records the value an intermediate node produced, when one is consumed by an enclosing
    /// expression — notably short-circuit operands, which are otherwise skipped and would not be
    /// explainable.
    /// </summary>
    internal static FormulaValue Traced(TraceCollector? trace, string name, FormulaValue value)
    {
        // Intermediate keeps the entry only at Full verbosity, but the value is passed through
        // either way.
        trace?.Intermediate(name, value);
        return value;
    }

    // ----- Rounding, numeric and date functions -----

    /// <summary><c>ROUND(value, decimals)</c> uses <c>HALF_AWAY_FROM_ZERO</c> when no mode is named.</summary>
    internal static FormulaValue RoundDefault(FormulaValue value, FormulaValue decimals, TraceCollector? trace) =>
        RoundCore(value, decimals, RoundingModes.HalfAwayFromZero, trace);

    /// <summary><c>ROUND(value, decimals, mode)</c> applies one of the supported rounding modes.</summary>
    internal static FormulaValue RoundWithMode(
        FormulaValue value, FormulaValue decimals, FormulaValue mode, TraceCollector? trace)
    {
        // The mode must be text and a name RoundingModes knows. It is checked before the value and
        // the decimals.
        var modeName = RequireText(mode, "ROUND mode");
        if (!RoundingModes.IsKnown(modeName))
        {
            throw new FormulaEvaluationException(
                $"Unknown ROUND mode '{modeName}'. Supported modes: {RoundingModes.Supported}.");
        }

        return RoundCore(value, decimals, modeName, trace);
    }

    /// <summary>
    /// Maps the mode name to a MidpointRounding choice and rounds the number to the requested
    /// places.
    /// </summary>
    private static FormulaValue RoundCore(FormulaValue value, FormulaValue decimals, string mode, TraceCollector? trace)
    {
        var number = RequireNumber(value, "ROUND value");
        var places = RequireNumber(decimals, "ROUND decimals");
        // Rejects fractional, negative and above-28 places before the int cast, so 2.5 places
        // fails the truncate test. 28 is the largest scale decimal.Round accepts.
        if (places != decimal.Truncate(places) || places < 0m || places > 28m)
        {
            throw new FormulaEvaluationException(
                Invariant($"ROUND decimals must be a whole number between 0 and 28 but got {places}."));
        }

        // AWAY_FROM_ZERO rounds directionally: up for non-negative values, down for negative ones.
        var midpoint = string.Equals(mode, RoundingModes.AwayFromZero, StringComparison.Ordinal)
            ? (number >= 0m ? MidpointRounding.ToPositiveInfinity : MidpointRounding.ToNegativeInfinity)
            : MidpointRounding.AwayFromZero;
        // Example: with AWAY_FROM_ZERO, 1.21 to one place gives 1.3 and -1.21 gives -1.3, because
        // the directed modes move any discarded fraction, not only a midpoint. With the default
        // mode, 2.5 to zero places gives 3.
        var result = FormulaValue.Of(decimal.Round(number, (int)places, midpoint), ValueKind.Number);
        trace?.Intermediate("ROUND", result);
        return result;
    }

    internal static FormulaValue Ceiling(FormulaValue value, TraceCollector? trace)
    {
        // Ceiling moves toward positive infinity, so -1.5 becomes -1.
        var result = FormulaValue.Of(decimal.Ceiling(RequireNumber(value, "CEIL value")), ValueKind.Number);
        trace?.Intermediate("CEIL", result);
        return result;
    }

    internal static FormulaValue Floor(FormulaValue value, TraceCollector? trace)
    {
        // Floor moves toward negative infinity, so -1.5 becomes -2.
        var result = FormulaValue.Of(decimal.Floor(RequireNumber(value, "FLOOR value")), ValueKind.Number);
        trace?.Intermediate("FLOOR", result);
        return result;
    }

    /// <summary>
    /// MIN and MAX take exactly two numbers, and unlike most operations here they record no trace
    /// entry.
    /// </summary>
    internal static FormulaValue Lesser(FormulaValue left, FormulaValue right) =>
        FormulaValue.Of(decimal.Min(RequireNumber(left, "MIN argument"), RequireNumber(right, "MIN argument")),
            ValueKind.Number);

    internal static FormulaValue Greater(FormulaValue left, FormulaValue right) =>
        FormulaValue.Of(decimal.Max(RequireNumber(left, "MAX argument"), RequireNumber(right, "MAX argument")),
            ValueKind.Number);

    internal static FormulaValue Pct(FormulaValue value, TraceCollector? trace)
    {
        var percent = RequireNumber(value, "PCT value");
        // Converts a percentage to a fraction tagged as Rate, so PCT(12.5) gives 0.125.
        var result = FormulaValue.Of(percent / 100m, ValueKind.Rate);
        trace?.Intermediate("PCT", result);
        return result;
    }

    /// <summary><c>PRORATE(amount, numerator, denominator)</c> is <c>amount × numerator / denominator</c>.</summary>
    internal static FormulaValue Prorate(
        FormulaValue amount, FormulaValue numerator, FormulaValue denominator, TraceCollector? trace)
    {
        var value = RequireNumber(amount, "PRORATE amount");
        var part = RequireNumber(numerator, "PRORATE numerator");
        var whole = RequireNumber(denominator, "PRORATE denominator");
        // The denominator must be strictly positive and the numerator non-negative. The amount
        // itself may be negative.
        if (whole <= 0m)
        {
            throw new FormulaEvaluationException(Invariant($"PRORATE denominator must be positive but got {whole}."));
        }

        if (part < 0m)
        {
            throw new FormulaEvaluationException(Invariant($"PRORATE numerator must not be negative but got {part}."));
        }

        decimal result;
        try
        {
            // Multiplies before dividing, for example 1200 × 10 / 30 = 400. The intermediate
            // product can overflow even when the final quotient would fit.
            result = value * part / whole;
        }
        catch (OverflowException)
        {
            throw new FormulaEvaluationException("Decimal overflow in 'PRORATE'.");
        }

        var factor = FormulaValue.Of(result, ValueKind.Number);
        // Read adds the entry whatever the verbosity, and the detail records the three operands.
        trace?.Read(TraceEntryKind.Proration, "PRORATE", factor, Invariant($"{value} * {part} / {whole}"));
        return factor;
    }

    /// <summary>Elapsed days between two named dates (always non-negative).</summary>
    internal static FormulaValue DaysBetween(
        EvaluationContext context, FormulaValue from, FormulaValue to, TraceCollector? trace) =>
        DayCount("DAYS_BETWEEN", context, from, to, inclusive: false, trace);

    /// <summary>Whole days in the inclusive range between two named dates (both ends counted).</summary>
    internal static FormulaValue DaysInclusive(
        EvaluationContext context, FormulaValue from, FormulaValue to, TraceCollector? trace) =>
        DayCount("DAYS_INCLUSIVE", context, from, to, inclusive: true, trace);

    /// <summary>
    /// Both names are resolved to dates from the context, start first, so a missing start date is
    /// reported before a missing end date.
    /// </summary>
    private static FormulaValue DayCount(
        string function, EvaluationContext context, FormulaValue from, FormulaValue to, bool inclusive,
        TraceCollector? trace)
    {
        var start = ReadDate(context, from, $"{function} start date name", trace);
        var end = ReadDate(context, to, $"{function} end date name", trace);
        if (end < start)
        {
            throw new FormulaEvaluationException(
                Invariant($"{function} requires the end date to be on or after the start date but got {start:yyyy-MM-dd} to {end:yyyy-MM-dd}."));
        }

        // The count is the DayNumber difference. For example, the 1st to the 31st of one month
        // gives 30 exclusive and 31 inclusive, and equal dates give 0 or 1.
        var result = FormulaValue.Of(end.DayNumber - start.DayNumber + (inclusive ? 1 : 0), ValueKind.Days);
        trace?.Intermediate(function, result);
        return result;
    }

    /// <summary>
    /// Each date read is traced as a Date entry through Read, so it is kept at any verbosity.
    /// </summary>
    private static DateOnly ReadDate(
        EvaluationContext context, FormulaValue name, string role, TraceCollector? trace)
    {
        var dateName = RequireText(name, role);
        if (!context.Dates.TryGetValue(dateName, out var date))
        {
            throw new FormulaEvaluationException($"Date '{dateName}' was not found in the context dates.");
        }

        trace?.Read(TraceEntryKind.Date, dateName, FormulaValue.Of(date));
        return date;
    }

    /// <summary>
    /// The role text starts the error message, which names the role and the kind actually received.
    /// </summary>
    private static decimal RequireNumber(FormulaValue value, string role)
    {
        if (!value.IsNumeric)
        {
            throw new FormulaEvaluationException($"{role} requires a number but got {value.Kind}.");
        }

        return value.AsDecimal();
    }

    private static string RequireText(FormulaValue value, string role)
    {
        if (value.Kind != ValueKind.Text)
        {
            throw new FormulaEvaluationException($"{role} requires text but got {value.Kind}.");
        }

        return value.AsText();
    }

    /// <summary>
    /// Interpolated numbers and dates are formatted with the invariant culture, so messages and
    /// trace details do not vary by locale.
    /// </summary>
    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}
