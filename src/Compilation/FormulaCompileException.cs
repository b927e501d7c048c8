namespace Cydano.FormulaEngine.Compilation;

/// <summary>
/// Raised when a formula cannot be turned into a delegate.
/// </summary>
public sealed class FormulaCompileException : Exception
{
	/// <summary>Initializes a new instance of the <see cref="FormulaCompileException"/> class.</summary>
	public FormulaCompileException(string message)
		: base(message)
	{
	}
}
