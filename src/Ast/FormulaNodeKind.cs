namespace Cydano.FormulaEngine.Ast;

/// <summary>
/// Discriminator for <see cref="FormulaNode"/>.
/// </summary>
public enum FormulaNodeKind
{
    Number,
    Boolean,
    Text,
    Reference,
    Parameter,
    Unary,
    Binary,
    Function,
}
