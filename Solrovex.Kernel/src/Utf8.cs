/*
 * Builds the UTF-8 encoding pair that TextEncoding uses: both emit a byte order mark as their
 * preamble, and only Ute throws on invalid bytes.
 */
using System.Text;

namespace Solrovex.Kernel
{
    /// <summary>UTF-8 encoding.</summary>
    public class Utf8 : TextEncoding
    {
        /// <summary>Default constructor.</summary>
        public Utf8()
            : base()
        {
            this.Ute = new UTF8Encoding(true, true);
            this.UteNoInvalidException = new UTF8Encoding(true, false);
        } // Utf8()

    } // Utf8

} // Solrovex.Kernel
