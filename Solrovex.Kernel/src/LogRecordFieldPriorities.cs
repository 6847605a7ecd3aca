/*
 * Three placement values; High and Normal are aliases for Beginning and Middle.
 */
namespace Solrovex.Kernel;

public enum LogRecordFieldPriorities
{
    Beginning = 0,
    Middle = 1,
    End = 2,

    High = Beginning,
    Normal = Middle
}
