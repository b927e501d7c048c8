/*
 * Collects the distinct reference and parameter names a formula AST reads, each in the order first
 * met in a depth-first, left-to-right walk. An explicit stack replaces recursion, and a private
 * visitor supplies each node's children, so names inside parameter defaults and function arguments
 * are reported as well.
 */
using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Dependencies;

/// <summary>
/// Walks a bound formula AST and reports the inputs it reads: external references and the
/// parameters of its enclosing program.
/// </summary>
public static class DependencyExtractor
{
	/// <summary>
	/// Returns the dependencies of the formula rooted at <paramref name="root"/>.
	/// </summary>
	public static FormulaDependencies Extract(FormulaNode root)
	{
		ArgumentNullException.ThrowIfNull(root);

		var references = new List<string>();
		// Each name goes into a set, to drop repeats, and into a list, to keep first-appearance
		// order; names are compared ordinally, so case variants count as different names.
		var referenceSeen = new HashSet<string>(StringComparer.Ordinal);
		var parameters = new List<string>();
		var parameterSeen = new HashSet<string>(StringComparer.Ordinal);
		var pending = new Stack<FormulaNode>();
		pending.Push(root);

		while (pending.Count > 0)
		{
			var node = pending.Pop();
			switch (node)
			{
				case ReferenceNode reference:
					if (referenceSeen.Add(reference.Name))
						references.Add(reference.Name);
					break;
				case ParameterNode parameter:
					if (parameterSeen.Add(parameter.Name))
						parameters.Add(parameter.Name);
					break;
			}

			var children = node.Accept(ChildrenVisitor.Instance);
			// Children are pushed last-first so the leftmost is popped next; for a binary node
			// over a and b, b is pushed, then a, and a is visited first.
			for (var i = children.Count - 1; i >= 0; i--)
				pending.Push(children[i]);
		}

		return new FormulaDependencies(references, parameters);
	}

	private sealed class ChildrenVisitor : IFormulaNodeVisitor<IReadOnlyList<FormulaNode>>
	{
		internal static readonly ChildrenVisitor Instance = new();

		private ChildrenVisitor()
		{
		}

		public IReadOnlyList<FormulaNode> VisitNumber(NumberNode node) => [];

		public IReadOnlyList<FormulaNode> VisitBoolean(BooleanNode node) => [];

		public IReadOnlyList<FormulaNode> VisitText(TextNode node) => [];

		public IReadOnlyList<FormulaNode> VisitReference(ReferenceNode node) => [];

		/// <summary>
		/// A parameter's default expression is walked, so references it uses count as the formula's
		/// dependencies.
		/// </summary>
		public IReadOnlyList<FormulaNode> VisitParameter(ParameterNode node) =>
			node.DefaultValue is null ? [] : [node.DefaultValue];

		public IReadOnlyList<FormulaNode> VisitUnary(UnaryNode node) => [node.Operand];

		public IReadOnlyList<FormulaNode> VisitBinary(BinaryNode node) => [node.Left, node.Right];

		public IReadOnlyList<FormulaNode> VisitFunction(FunctionNode node) => node.Arguments;
	}
}
