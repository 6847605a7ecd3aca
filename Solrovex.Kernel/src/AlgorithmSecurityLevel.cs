/*
 * Three security levels; High, Maximum and Ultimate are aliases that share the values of Strong
 * and Strongest.
 */
namespace             Solrovex.Kernel
{

    public enum AlgorithmSecurityLevel
    {
        Normal,
        Strong,
        Strongest,

        High = Strong,
        Maximum = Strongest,
        Ultimate = Strongest
    }
}
