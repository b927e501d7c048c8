namespace Cydano.FormulaEngine.Evaluation;

/// <summary>
/// Resolves a value supplied by the host, identified by category and key.
/// </summary>
public delegate FormulaValue ExternalValueResolver(string category, string key);
