namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// One semantic-lint rule, run against a <see cref="SemanticLintContext"/>.
/// </summary>
public delegate void SemanticLint(SemanticLintContext context);
