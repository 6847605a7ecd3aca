namespace Solrovex.DatabaseStorehouse
{
    /// <summary>
    /// The <see cref="DatabaseStorehouse"/> namespace contains foundational types and services used by all
    /// 'database storehouse' derivatives in the Solrovex Framework system.
    /// </summary>
    /// 
    /// <remarks>
    /// <para>
    /// The 'database storehouse' infrastructure is a database management system implementation that tracks
    /// and manages many storehouse instances in a single database system. It is a data management solution
    /// that can be part of an overall mix, supporting the use of a large support technology stack where
    /// different technology layers solve different problems.
    /// </para>
    /// </remarks>
    internal class NamespaceDoc
    {
    }
}
