using System;
using System.Net.PeerToPeer;
using System.Diagnostics;
using Solrovex.Kernel;

namespace Solrovex.Pnrp
{
    /// <summary>
    /// Low-level utilities to work with <see cref="PeerNameRegistration"/>s and <see cref="PeerNameResolver"/>s.
    /// </summary>
    public static class PnrpUtils
    {
        #region Constants

        /// <summary>
        /// The PNRP performance counter category.
        /// </summary>
        private const string PnrpPerformanceCounterCategory = "Peer Name Resolution Protocol";


        /// <summary>
        /// The PNRP performance counter instance.
        /// </summary>
        private const string PnrpPerformanceCounterInstance = "Global_";


        /// <summary>
        /// The Cache Entries Count Pnrp Performance counter.
        /// </summary>
        private const string CacheEntriesCountPnrpPerformanceCounterName = "Cache Entry";


        /// <summary>
        /// The Estimated Cloud Size Pnrp Performance counter.
        /// </summary>
        private const string EstimatedCloudSizePnrpPerformanceCounterName = "Estimated cloud size";
        
        #endregion


        #region Public fields

        /// <summary>
        /// The cloud cache entries count threshold, to determine whether the cloud is bootstrapped enough.
        /// </summary>
        public const int CacheEntriesCountThreshold = 40;


        /// <summary>
        /// The estimated cloud size threshold, to determine whether the cloud is bootstrapped enough.
        /// </summary>
        public const int EstimatedCloudSizeThreshold = 100;
        
        #endregion


        #region Private methods
        
        /// <summary>
        /// Gets the value of the Cache Entry PNRP performance counter.
        /// <param>
        /// See also:  How To: Get PNRP Performance Data With .NET http://msdn.microsoft.com/en-us/library/bb870863.aspx
        /// </param>
        /// </summary>
        /// <returns>
        /// The value of the Cache Entry PNRP performance counter.
        /// </returns>
        private static long GetCacheEntriesCountPnrpPerformanceCounter()
        {
            // Check whether the instance exists
            if (!PerformanceCounterCategory.InstanceExists(PnrpPerformanceCounterInstance, PnrpPerformanceCounterCategory))
            {
                // A missing Global_ instance is reported as zero, which is below both thresholds,
                // so the cloud reads as unavailable instead of throwing.
                return 0;
            }


            // Check whether the counter exists
            if (!PerformanceCounterCategory.CounterExists(CacheEntriesCountPnrpPerformanceCounterName, PnrpPerformanceCounterCategory))
            {
                return 0;
            }


            // The counter is opened read-only and disposed right after reading one raw sample, so
            // no handle is kept between calls.
            using (PerformanceCounter performanceCounter = new PerformanceCounter(PnrpPerformanceCounterCategory, CacheEntriesCountPnrpPerformanceCounterName, PnrpPerformanceCounterInstance, true))
            {
                // Get the raw value
                long raw = performanceCounter.RawValue;


                // Return it
                return raw;
            }
        }
        

        /// <summary>
        /// Gets the value of the Estimated cloud size PNRP performance counter.
        /// <param>
        /// See also:  How To: Get PNRP Performance Data With .NET http://msdn.microsoft.com/en-us/library/bb870863.aspx
        /// </param>
        /// </summary>
        /// <returns>
        /// The value of the Estimated cloud size PNRP performance counter.
        /// </returns>
        private static long GetEstimatedCloudSizePnrpPerformanceCounter()
        {
            // Check whether the instance exists
            if (!PerformanceCounterCategory.InstanceExists(PnrpPerformanceCounterInstance, PnrpPerformanceCounterCategory))
            {
                // Zero keeps a missing instance below the size threshold, so the cloud is treated
                // as having no peers.
                return 0;
            }


            // Check whether the counter exists
            if (!PerformanceCounterCategory.CounterExists(EstimatedCloudSizePnrpPerformanceCounterName, PnrpPerformanceCounterCategory))
            {
                return 0;
            }


            using (PerformanceCounter performanceCounter = new PerformanceCounter(PnrpPerformanceCounterCategory, EstimatedCloudSizePnrpPerformanceCounterName, PnrpPerformanceCounterInstance, true))
            {
                // Get the raw value
                long raw = performanceCounter.RawValue;


                // Return it
                return raw;
            }
        }
        
        #endregion


        #region Public methods

        /// <summary>
        /// Tests whether the PNRP Global cloud is available.
        /// Indeed if there are no computer on the cloud, the method |Cloud.GetAvailableClouds| allows us to know that the PNRP Global Cloud is available,
        /// so we need to also measure the stats of the PNRP Global Cloud, to know whether there are peers on it.
        /// </summary>
        /// <returns>
        /// Whether the PNRP Global cloud is available.
        /// </returns>
        public static bool IsGlobalCloudAvailable()
        {
            // Cloud enumeration failures such as an offline computer are mapped to false instead
            // of reaching the caller.
            try
            {
                // Get the available clouds
                CloudCollection availableClouds = Cloud.GetAvailableClouds();


                // If there is no cloud, return false
                if (availableClouds.NoContent())
                {
                    return false;
                }
                
                
                // The first cloud with global scope decides the result; any later global cloud is
                // never looked at.
                foreach (Cloud cloud in availableClouds)
                {
                    // If it is the global cloud, return: (CacheEntriesCount >= 40) && (EstimatedCloudSize >= 100)
                    if (cloud.Scope == PnrpScope.Global)
                    {
                        try
                        {
                            // Note:
                            // According to https://msdn.microsoft.com/en-us/library/cloudidentifier.aspx :
                            // (CloudIdentifier.CacheEntryCount * 100 >= CloudIdentifier.EstimatedCloudSize)
                            // means that the cloud is bootstrapped already
                            // These constants are arbitrary, this is just to give us an idea of whether there are peers on the cloud
                            long cacheEntriesCount = GetCacheEntriesCountPnrpPerformanceCounter();
                            // Both counters must meet their thresholds: for example 40 cache
                            // entries with an estimated size of 99 still returns false.
                            long estimatedCloudSize = GetEstimatedCloudSizePnrpPerformanceCounter();
                            

                            // (CacheEntriesCount >= 40) && (EstimatedCloudSize >= 100)
                            return (cacheEntriesCount >= CacheEntriesCountThreshold) && (estimatedCloudSize >= EstimatedCloudSizeThreshold);
                        }
                        catch (InvalidOperationException)
                        {
                            // Can happen when the required Performance counters are actually not available
                            return false;
                        }
                    }
                }


                // Else, the PNRP Global cloud is not available
                return false;
            }
            catch (PeerToPeerException)
            {
                // If an error occurs trying to retrieve the available clouds, for example:
                // "The computer has been reported as offline."
                return false;
            }
        }

        #endregion
    }
}
