using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Parsing;

/// <summary>
/// Raised when a tree cannot be rendered as formula text: the printer meets a shape it has no surface for.
/// The caller gets the exact path so the rejection explains itself; printing never improvises.
/// </summary>
public sealed class FormulaPrintException : Exception
{
    /// <summary>
    /// The path names the unprintable node so the failure can be traced inside the tree; it is part
    /// of the exception, not the message.
    /// </summary>
    public FormulaPrintException(string message, string path)
        : base(message)
    {
        Path = path;
    }

    /// <summary>Slash-separated member path of the unprintable node, e.g. <c>args[0]/condition/left</c>.</summary>
    public string Path { get; }
}
