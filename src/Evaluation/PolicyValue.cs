namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// A policy value together with its policy-resolution metadata: which hierarchy level resolved and the
/// policy version, so traces state <c>resolved = PARAMETER</c> and <c>version = v0.1.0</c>.
/// </summary>
public sealed class PolicyValue
{
    /// <summary>
    /// Resolution level and version are optional; a value without them is still a valid policy.
    /// </summary>
    public PolicyValue(FormulaValue value, string? resolvedLevel = null, string? version = null)
    {
        Value = value;
        ResolvedLevel = resolvedLevel;
        Version = version;
    }

    public FormulaValue Value { get; }

    public string? ResolvedLevel { get; }

    public string? Version { get; }
}
