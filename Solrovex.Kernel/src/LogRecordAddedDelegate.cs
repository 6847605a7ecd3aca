/*
 * Callback signature that receives one LogRecord and returns nothing.
 */
namespace Solrovex.Kernel;

public delegate void LogRecordAddedDelegate(LogRecord record);
