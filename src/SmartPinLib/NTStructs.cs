#region File Header
/*
 FILENAME:       NTStructs.cs

 PURPOSE:        Defines interface for the internally used structures 

 FUNCTIONS:      There are no class member functions in this class

*/
#endregion File Header

using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

using Intel.SmartPin.ErrorCodes;

namespace Intel.SmartPinLib
{
    /// <summary>
    /// This function defines parameters view to a delegate that is used to implement a pinning operation
    /// </summary>
    /// <param name="currFile">All data about the current file</param>
    /// <param name="lbadata">Hexadecimal data that uniquely identifies the file on the disk</param>
    /// <param name="uiUnpinned">Number of subclusters that were unpinned during pinning attempt of a single file</param>
    /// <param name="bFlag">Flag that determines if a function will perform actual pinning (true) operation or an evaluation</param>
    /// <returns>Returns an error code from the ErrorCodes enum</returns>
    public delegate SmartPinError ProcessFileOp(FileData currFile, ref byte[] lbadata, ref uint uiUnpinned, bool bFlag);

    /// <summary>
    /// By the field descriptions, uiBytesPerCluster relates to uiBytesPerSector times
    /// uiSectorsPerCluster. For example, 512 bytes per sector times 8 sectors per cluster gives
    /// 4096 bytes per cluster. This struct is a value type, so copies passed to ProcessFileOp do
    /// not change the caller's fields.
    /// </summary>
    public struct FileData
    {
        /// <summary>
        /// Stores the name of the file to pin.
        /// </summary>
        public string strFilename;
        
        /// <summary>
        /// A handle that is retrieved by opening the file with for a query operation, or with the generic read or generic write flags.
        /// </summary>
        public IntPtr hVolume;

        /// <summary>
        /// Total number of clusters on the disk.
        /// </summary>
        public uint nTotalLBA;
        
        /// <summary>
        /// Number of bytes that compose cluster on the disk.
        /// </summary>
        public uint uiBytesPerCluster;

        /// <summary>
        /// Number of bytes that compose sector on the disk.
        /// </summary>
        public uint uiBytesPerSector;

        /// <summary>
        /// Number of sectors that compose a cluster on the disk.
        /// </summary>
        public uint uiSectorsPerCluster;
    }

    /// <summary>
    /// This is the 64-bit form of a VCN/LCN pair. SmallExtent holds the same pair in 32-bit fields,
    /// so converting to it can truncate values above Int32.MaxValue.
    /// </summary>
    public struct Extent
    {
        /// <summary>
        /// The field order is NextVcn then Lcn. C# structs default to sequential layout, so
        /// reordering these fields changes the layout any native caller sees.
        /// </summary>
        public Int64 i64NextVcn;
        public Int64 i64Lcn;
    }

    public struct SmallExtent
    {
        public Int32 i32NextVcn;
        public Int32 i32Lcn;
    }
        
    /// <summary>
    /// The fields are kept in declared order and width under the default sequential layout.
    /// Changing the order or a type, such as ClusterCount from Int32, changes the struct's size and
    /// offsets.
    /// </summary>
    public struct MoveFileData
    {
        public IntPtr hFile;
        public Int64 StartingVcn;
        public Int64 StartingLcn;
        public Int32 ClusterCount;
    }
}
