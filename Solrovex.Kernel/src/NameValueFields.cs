/*
 * Holds NameValueField items keyed by Name, which GetKey returns after rejecting a null item. The
 * base list is given the case-insensitive ordinal comparer.
 */
namespace Solrovex.Kernel
{
    public class NameValueFields : KernelSortedList<string, NameValueField>
    {
        public NameValueFields()
            : base(StringInsensitiveComparer.Instance)
        {
        }

        public override string GetKey(NameValueField item)
        {
            ValidationUtils.ObjectHasContent(item, "item");

            return item.Name;
        }
    }
}
