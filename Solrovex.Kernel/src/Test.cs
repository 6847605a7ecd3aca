/*
 * Base for named tests that subclasses run through Execute with a context and order by a sort key.
 */
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Parent class for a test.</summary>
    public abstract class Test
    {
        public const string SortPrefixDef = "0000 0000 00";

        public abstract string Name { get; }
        public abstract void Execute(TestContext context);

        public virtual bool   IsLong    { get { return false; } }
        public virtual string SortPrefix { get { return SortPrefixDef; } }
        /// <summary>
        /// With the default prefix a test named Alpha sorts as "0000 0000 00Alpha".
        /// </summary>
        public string SortKey { get { return this.SortPrefix + this.Name; } }
 
        public override string ToString() { return this.Name; }

    } // Test

} // namespace
