/*
 * Lists the twelve two-operand operators: four arithmetic, six comparison and two logical.
 */
namespace Cydano.FormulaEngine.Ast;

/// <summary>Binary operators (arithmetic, comparison, logical).</summary>
public enum BinaryOperator
{
    Add,
    Subtract,
    Multiply,
    Divide,
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    And,
    Or,
}
