#region File Header
/*
 FILENAME:       CacheDevice.cs

 PURPOSE:        STAND-IN. The machines this library is built and tested on have neither the disk's
                 cache device with its driver nor the file system's view of the volume that the
                 device caches. This file stands in for both: HWInterface calls CacheDevice where
                 it would ask the driver, and DefragUtils and SmartPinClass call Volume where they
                 would ask the operating system. It is not the device; see README.md.

*/
#endregion File Header

using System;
using System.Collections.Generic;

using Intel.SmartPinLib;

namespace Intel.SmartPin.Stubs
{
    /// <summary>
    /// Stand-in for the volume: its geometry, and the runs each file occupies on it. A file's runs
    /// are laid out from its full path and its length alone, so the same file with the same length
    /// lies in the same place in every process, and one whose length changes moves.
    /// </summary>
    internal static class Volume
    {
        public const UInt32 BytesPerSector = 512;
        public const UInt32 SectorsPerCluster = 8;
        public const UInt32 TotalClusters = 0x01000000; // 64 GiB

        /// <summary>
        /// A file larger than a fragment (1 MiB) is split into several runs.
        /// </summary>
        public const UInt32 ClustersPerFragment = 256;

        /// <summary>
        /// The runs of a file as (NextVcn, Lcn) pairs, in clusters, starting at VCN 0. An empty
        /// file has none.
        /// </summary>
        public static Extent[] GetRetrievalPointers(string fullPath, long length)
        {
            long bytesPerCluster = BytesPerSector * SectorsPerCluster;
            long clusters = (length + bytesPerCluster - 1) / bytesPerCluster;
            Extent[] extents = new Extent[(clusters + ClustersPerFragment - 1) / ClustersPerFragment];

            // FNV-1a of the path and the length places the first run; each further run follows a
            // fragment's gap after the one before, so the runs never overlap.
            UInt64 hash = 14695981039346656037UL;
            foreach (char c in fullPath + "|" + length)
            {
                hash = (hash ^ c) * 1099511628211UL;
            }
            long firstLcn = (long)(hash % (TotalClusters / 2));

            for (int i = 0; i < extents.Length; i++)
            {
                extents[i].i64NextVcn = Math.Min((long)(i + 1) * ClustersPerFragment, clusters);
                extents[i].i64Lcn = (firstLcn + (long)i * 2 * ClustersPerFragment) % TotalClusters;
            }
            return extents;
        }
    }

    /// <summary>
    /// Stand-in for the cache device and its driver: the set of pinned sector ranges, shared by the
    /// whole process, and the room left for more.
    /// </summary>
    internal static class CacheDevice
    {
        /// <summary>
        /// The environment variable that holds the cache's capacity in bytes.
        /// </summary>
        public const string CapacityVariable = "SMARTPIN_CACHE_BYTES";
        public const UInt64 DefaultCapacity = 1UL << 30; // 1 GiB

        /// <summary>
        /// What the driver answers when the ranges do not fit (ERROR_DISK_FULL).
        /// </summary>
        public const int ErrorDiskFull = 112;

        private static readonly List<READYDRIVE_LBA_RANGE> s_pinned = new List<READYDRIVE_LBA_RANGE>();

        public static UInt64 Capacity
        {
            get
            {
                UInt64 capacity;
                if (!UInt64.TryParse(Environment.GetEnvironmentVariable(CapacityVariable), out capacity))
                {
                    capacity = DefaultCapacity;
                }
                return capacity;
            }
        }

        /// <summary>
        /// The capacity less the bytes of the pinned sectors.
        /// </summary>
        public static UInt64 FreeBytes()
        {
            lock (s_pinned)
            {
                UInt64 pinnedBytes = 0;
                foreach (READYDRIVE_LBA_RANGE range in s_pinned)
                {
                    pinnedBytes += (UInt64)range.Count * Volume.BytesPerSector;
                }
                return (pinnedBytes < Capacity) ? Capacity - pinnedBytes : 0;
            }
        }

        /// <summary>
        /// Pins all the ranges, or none of them when those not yet pinned do not fit. Pinning a
        /// range that is already pinned changes nothing.
        /// </summary>
        /// <returns>0, or ErrorDiskFull.</returns>
        public static int Pin(READYDRIVE_LBA_RANGE[] ranges)
        {
            lock (s_pinned)
            {
                List<READYDRIVE_LBA_RANGE> newRanges = new List<READYDRIVE_LBA_RANGE>();
                UInt64 neededBytes = 0;
                foreach (READYDRIVE_LBA_RANGE range in ranges)
                {
                    if (!s_pinned.Contains(range) && !newRanges.Contains(range))
                    {
                        newRanges.Add(range);
                        neededBytes += (UInt64)range.Count * Volume.BytesPerSector;
                    }
                }

                if (neededBytes > FreeBytes())
                {
                    return ErrorDiskFull;
                }
                s_pinned.AddRange(newRanges);
                return 0;
            }
        }

        /// <summary>
        /// Releases the ranges.
        /// </summary>
        /// <returns>The number of ranges that were not pinned.</returns>
        public static UInt32 Unpin(READYDRIVE_LBA_RANGE[] ranges)
        {
            UInt32 errors = 0;
            lock (s_pinned)
            {
                foreach (READYDRIVE_LBA_RANGE range in ranges)
                {
                    if (!s_pinned.Remove(range))
                    {
                        errors++;
                    }
                }
            }
            return errors;
        }
    }
}
