/*
 * Empty class that holds the namespace's documentation.
 */
namespace Solrovex.MsSqlFeDatabase
{
    internal class NamespaceDoc { }
}
