#region File Header
/*
 FILENAME:       READYDRIVE_LBA_RANGE.cs

 PURPOSE:        Defines the range of sectors that the cache device pins or unpins

 FUNCTIONS:      There are no class member functions in this class

*/
#endregion File Header

using System;
using System.Runtime.InteropServices;

namespace Intel.SmartPin
{
    /// <summary>
    /// The first sector of a range, split into its low and high 32 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct READYDRIVE_LBA
    {
        /// <summary>
        /// The low 32 bits of the sector number.
        /// </summary>
        public UInt32 LowerLBA;

        /// <summary>
        /// The high 32 bits of the sector number.
        /// </summary>
        public UInt32 UpperLBA;
    }

    /// <summary>
    /// A run of sectors on the disk: its first sector and how many sectors it holds. An entry with
    /// Count 0 and both LBAs 0 ends a list of ranges.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct READYDRIVE_LBA_RANGE
    {
        /// <summary>
        /// The first sector of the range.
        /// </summary>
        public READYDRIVE_LBA lba;

        /// <summary>
        /// The number of sectors in the range.
        /// </summary>
        public UInt32 Count;
    }
}
