using Cydano.FormulaEngine.Ast;
using Cydano.FormulaEngine.Dependencies;

namespace Cydano.FormulaEngine.Validation;

/// <summary>
/// What a semantic lint rule sees and what it reports through: the full formula set, its dependency
/// graph, the validation environment, and a diagnostic sink. Report via <see cref="Report"/>.
/// </summary>
public sealed class SemanticLintContext
{
    /// <summary>
    /// The list is owned by the caller and shared, so anything reported here shows up in the
    /// caller's collection right away.
    /// </summary>
    private readonly List<ValidationDiagnostic> _diagnostics;

    /// <summary>
    /// Internal so that only the validator can hand a rule a context tied to its own sink.
    /// </summary>
    internal SemanticLintContext(
        IReadOnlyDictionary<string, FormulaNode> formulas,
        DependencyGraph? graph,
        ValidationSchema schema,
        List<ValidationDiagnostic> diagnostics)
    {
        Formulas = formulas;
        Graph = graph;
        Schema = schema;
        _diagnostics = diagnostics;
    }

    /// <summary>All formulas being linted, keyed by name.</summary>
    public IReadOnlyDictionary<string, FormulaNode> Formulas { get; }

    /// <summary>
    /// The dependency graph over <see cref="Formulas"/>, or null when the set has a cycle, which
    /// ValidateSet reports as FE013.
    /// </summary>
    public DependencyGraph? Graph { get; }

    /// <summary>The validation environment the formulas are checked against.</summary>
    public ValidationSchema Schema { get; }

    /// <summary>Adds a diagnostic to the sink.</summary>
    public void Report(ValidationDiagnostic diagnostic)
    {
        // A null diagnostic would only fail later, when results count severities, so it is
        // rejected here.
        ArgumentNullException.ThrowIfNull(diagnostic);
        _diagnostics.Add(diagnostic);
    }
}
