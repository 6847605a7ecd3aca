using System;
using System.Net.NetworkInformation;
using System.Text;
using System.Diagnostics;
using Microsoft.VisualBasic.Devices;
using Solrovex.Kernel;

namespace Solrovex.Crypto
{
    /// <summary>
    /// Cryptography utility functions.
    /// </summary>
    public static class CryptoUtils
    {
        /// <summary>
        /// Gets a byte array of system information that is not cryptographically generated but unique enough among applications, platforms and moments.
        /// </summary>
        /// <param name="addFixedAndSlowInfo">Information to be added. False to return fast entropy, true to add fixed and slow information.</param>
        /// <returns></returns>
        public static byte[] GetSystemEntropy(bool addFixedAndSlowInfo = false)
        {
            // The buffer starts empty and grows with each written value; the encoding only matters
            // for the text values written below.
            BinaryNodeStream buffer = new BinaryNodeStream(0, KernelUtils.GetDeepTextEncoding());

            // Wall clock and high resolution ticks are always written, so even the fast path
            // differs between calls made moments apart.
            buffer.WriteValue(DateTime.UtcNow.Ticks);
            buffer.WriteValue(HighResolutionTimer.GetTicks());

            if (addFixedAndSlowInfo)
            {
                // Each slow source has its own try block, so a failure in one is logged and the
                // others still contribute.
                try { buffer.WriteValue(new ComputerInfo().AvailablePhysicalMemory); }
                catch (Exception exc)
                {
                    // Abort exceptions are rethrown rather than swallowed, so a thread or process
                    // being stopped is never hidden by entropy gathering.
                    if (ExceptionUtils.IsAbort(exc))
                        throw ExceptionUtils.PreserveStackTrace(exc);

                    LogManager.Add(exc);
                }

                try
                {
                    foreach (Process process in Process.GetProcesses())//Gets a snapshot of the currently running processes.
                    {
                        // A process may exit or deny access between the snapshot and these reads;
                        // such a process is logged and skipped without ending the loop.
                        try
                        {
                            buffer.WriteValue(process.Id);
                            buffer.WriteValue(process.ProcessName);
                            buffer.WriteValue(process.HandleCount);
                            buffer.WriteValue(process.WorkingSet64);
                        }
                        catch (Exception exc)
                        {
                            if (ExceptionUtils.IsAbort(exc))
                                throw ExceptionUtils.PreserveStackTrace(exc);

                            LogManager.Add(exc);
                        }
                    }
                }
                catch (Exception exc)
                {
                    if (ExceptionUtils.IsAbort(exc))
                        throw ExceptionUtils.PreserveStackTrace(exc);

                    LogManager.Add(exc);
                }

                try
                {
                    foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())//Gets a snapshot of the currently running network interfaces.
                    {
                        string physicalAddress = networkInterface.GetPhysicalAddress().ToString();
                        // Interfaces with no physical address are skipped entirely, so their
                        // statistics are not written either.
                        if (TextUtils.NoContent(physicalAddress))//MAC Addresses May Be Blank: Some VPNs do not have mac addresses.
                            continue;

                        buffer.WriteValue(networkInterface.Id);
                        buffer.WriteValue(physicalAddress);
                        foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                            buffer.WriteValue(ip.Address.GetAddressBytes());

                        // IPv4 statistics can throw for some interfaces; that ends the whole
                        // interface loop through the outer catch, keeping what was already
                        // written.
                        IPv4InterfaceStatistics statistics = networkInterface.GetIPv4Statistics();
                        buffer.WriteValue(statistics.BytesReceived);
                        buffer.WriteValue(statistics.BytesSent);
                    }
                }
                catch (Exception exc)
                {
                    if (ExceptionUtils.IsAbort(exc))
                        throw ExceptionUtils.PreserveStackTrace(exc);

                    LogManager.Add(exc);
                }
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Gets a high entropy tool to use as a generic locator of objects.
        /// </summary>
        /// <param name="valueSize">The locator value's byte length.</param>
        /// <returns></returns>
        public static Locator GetLocator(int valueSize = 0)
        {
            // A size of zero or less means the default of 32 bytes; real entropy is required
            // because the size is at least the exception threshold.
            return new Locator(EntropyPool.GetBytes(valueSize > 0 ? valueSize : 32, true));
        }
    }

    /// <summary>
    /// The exception thrown when an invalid signature is detected.
    /// </summary>
    public class InvalidSignatureException : FatalCrossServiceException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidSignatureException"/> class.
        /// </summary>
        protected InvalidSignatureException()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidSignatureException"/> class.
        /// </summary>
        /// <param name="message">The description of the error that occurred.</param>
        /// <param name="exception">The exception that caused this one.</param>
        public InvalidSignatureException(string message, Exception exception = null)
            : base(message, exception)
        { }
    }

    /// <summary>
    /// The exception thrown when a missing signature is detected.
    /// </summary>
    public class MissingSignatureException : InvalidSignatureException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MissingSignatureException"/> class.
        /// </summary>
        protected MissingSignatureException()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MissingSignatureException"/> class.
        /// </summary>
        /// <param name="message">The description of the error that occurred.</param>
        /// <param name="exception">The exception that caused this one.</param>
        public MissingSignatureException(string message, Exception exception = null)
            : base(message, exception)
        { }
    }
}
