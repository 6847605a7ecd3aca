/*
 * Callback signature that receives one LongOperationProgress value and returns nothing.
 */
namespace Solrovex.Kernel;

public delegate void LongOperationProgressDelegate(LongOperationProgress lop);
