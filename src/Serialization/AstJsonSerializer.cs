using System.Text.Json;
using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Serialization;

/// <summary>
/// Writes a tree as compact canonical JSON: one object per node, its kind first and then its own
/// fields in a fixed order. The bytes depend only on the tree, never on the process or culture,
/// which is what <see cref="AstHash"/> relies on.
/// </summary>
public static class AstJsonSerializer
{
    /// <summary>The canonical UTF-8 JSON bytes of the tree rooted at <paramref name="root"/>.</summary>
    public static byte[] SerializeToUtf8(FormulaNode root)
    {
        ArgumentNullException.ThrowIfNull(root);
        using var buffer = new MemoryStream();
        using (var json = new Utf8JsonWriter(buffer))
        {
            root.Accept(new Writer(json));
        }

        return buffer.ToArray();
    }

    private sealed class Writer(Utf8JsonWriter json) : IFormulaNodeVisitor<bool>
    {
        public bool VisitNumber(NumberNode node) =>
            Node(node, () => json.WriteString("value", DecimalCanonical.Format(node.Value)));

        public bool VisitBoolean(BooleanNode node) => Node(node, () => json.WriteBoolean("value", node.Value));

        public bool VisitText(TextNode node) => Node(node, () => json.WriteString("value", node.Value));

        public bool VisitReference(ReferenceNode node) => Node(node, () => json.WriteString("name", node.Name));

        public bool VisitParameter(ParameterNode node) => Node(node, () =>
        {
            json.WriteString("name", node.Name);
            json.WriteString("type", node.Type.ToString());
            json.WritePropertyName("default");
            // A missing default is written as null, so a parameter with and without one differ.
            if (node.DefaultValue is null)
            {
                json.WriteNullValue();
            }
            else
            {
                node.DefaultValue.Accept(this);
            }
        });

        public bool VisitUnary(UnaryNode node) => Node(node, () =>
        {
            json.WriteString("operator", node.Operator.ToString());
            json.WritePropertyName("operand");
            node.Operand.Accept(this);
        });

        public bool VisitBinary(BinaryNode node) => Node(node, () =>
        {
            json.WriteString("operator", node.Operator.ToString());
            json.WritePropertyName("left");
            node.Left.Accept(this);
            json.WritePropertyName("right");
            node.Right.Accept(this);
        });

        public bool VisitFunction(FunctionNode node) => Node(node, () =>
        {
            json.WriteString("name", node.Name);
            json.WriteStartArray("arguments");
            foreach (var argument in node.Arguments)
            {
                argument.Accept(this);
            }

            json.WriteEndArray();
        });

        /// <summary>
        /// Opens the node's object with its kind, so every node starts the same way, and lets the
        /// caller write the fields that follow.
        /// </summary>
        private bool Node(FormulaNode node, Action fields)
        {
            json.WriteStartObject();
            json.WriteString("kind", node.Kind.ToString());
            fields();
            json.WriteEndObject();
            return true;
        }
    }
}
