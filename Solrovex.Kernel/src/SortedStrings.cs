/*
 * Derives from Strings without adding members or changing behavior.
 */
namespace Solrovex.Kernel
{
    public class SortedStrings : Strings
    {
        public SortedStrings()
        {
        }
    }
}
