using System.Security.Cryptography;
using Cydano.FormulaEngine.Ast;

namespace Cydano.FormulaEngine.Serialization;

/// <summary>
/// The canonical AST hash: SHA-256 over <see cref="AstJsonSerializer.SerializeToUtf8"/>, lowercase
/// hex. The canonical bytes are what make the hash reproducible across processes.
/// </summary>
public static class AstHash
{
    /// <summary>Lowercase-hex SHA-256 of the canonical JSON bytes.</summary>
    public static string Compute(FormulaNode root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The hash depends only on the serializer's bytes, so any change to its output changes
        // every stored fingerprint.
        var bytes = SHA256.HashData(AstJsonSerializer.SerializeToUtf8(root));
        // Lowercase hex always gives 64 characters for SHA-256's 32 bytes.
        return Convert.ToHexStringLower(bytes);
    }
}
