namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// Stable diagnostic codes surfaced in <see cref="ValidationDiagnostic.Code"/>.
/// UI layers should branch on these codes rather than on human-readable
/// message strings.
/// </summary>
public static class ValidationCodes
{
    /// <summary>
    /// These are const, so their values are copied into calling assemblies at compile time.
    /// Changing one requires rebuilding those callers, and existing codes should not be reused.
    /// </summary>
    public const string UnknownFunction = "FE001";

    public const string WrongArity = "FE002";

    public const string UnboundParameter = "FE003";

    public const string UnknownReference = "FE004";

    public const string UnknownQuantity = "FE005";

    public const string UnknownPolicy = "FE006";

    public const string UnknownRate = "FE007";

    public const string UnknownSlabTable = "FE008";

    public const string UnknownDate = "FE009";

    public const string TypeMismatch = "FE010";

    public const string PercentArithmetic = "FE011";

    public const string KindMismatch = "FE012";

    public const string Cycle = "FE013";

    public const string NestingTooDeep = "FE014";

    public const string FunctionNotAllowed = "FE015";
}
