using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Provides a collection of logging access records.</summary>
    public class LogRecords : KernelList<LogRecord>
    {
        /// <summary>Default constructor.</summary>
        public LogRecords()
        { }
        
    } // LogRecords

} // Kernel
