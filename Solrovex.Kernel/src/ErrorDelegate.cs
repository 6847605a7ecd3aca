/*
 * Callback signature that receives an error message along with its exception.
 */
namespace Solrovex.Kernel;

using System;

public delegate void ErrorDelegate(string message, Exception exception);
