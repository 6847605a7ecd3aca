namespace Solrovex.SqlDatabase;

/// <summary>
/// Holds no members; exists only as a type within the Solrovex.SqlDatabase namespace.
/// </summary>
internal class NamespaceDoc
{
}
