#region File Header
/*
 FILENAME:       DefragUtils.cs

 PURPOSE:        Reads a file's runs on the disk and turns them into the sector ranges and the byte
                 images that pinning keeps

*/
#endregion File Header

using System;
using System.IO;
using System.Runtime.InteropServices;

using Intel.SmartPin;
using Intel.SmartPin.ErrorCodes;
using Intel.SmartPin.Stubs;

namespace Intel.SmartPinLib
{
    /// <summary>
    /// A file's runs are read into a buffer laid out as the file system hands them out: the number
    /// of runs (4 bytes), 4 bytes of padding, the starting VCN (8 bytes), then one Extent a run.
    /// GetPhysicalAddressArray turns them into SmallExtents counted in sectors: i32NextVcn is the
    /// sector after the run within the file, i32Lcn the run's first sector on the disk.
    /// </summary>
    public static class DefragUtils
    {
        private const int ExtentsOffset = 16;
        internal const int SmallExtentSize = 8;

        /// <summary>
        /// Reads the file's runs into an unmanaged buffer, which GetPhysicalAddressArray frees.
        /// </summary>
        /// <param name="fileData">The file and its volume.</param>
        /// <param name="diskExtents">Receives the buffer.</param>
        /// <returns>Status_Success, or Status_Error_FileNotFound for a file that is gone.</returns>
        public static SmartPinError GetDiskExtents(FileData fileData, ref IntPtr diskExtents)
        {
            if (!File.Exists(fileData.strFilename))
            {
                return SmartPinError.Status_Error_FileNotFound;
            } // if

            Extent[] extents = Volume.GetRetrievalPointers(fileData.strFilename, new FileInfo(fileData.strFilename).Length);
            int extentSize = Marshal.SizeOf(typeof(Extent));

            diskExtents = Marshal.AllocHGlobal(ExtentsOffset + extents.Length * extentSize);
            Marshal.WriteInt32(diskExtents, 0, extents.Length);
            Marshal.WriteInt64(diskExtents, 8, 0);
            for (int i = 0; i < extents.Length; i++)
            {
                Marshal.StructureToPtr(extents[i], new IntPtr(diskExtents.ToInt64() + ExtentsOffset + i * extentSize), false);
            } // for

            return SmartPinError.Status_Success;
        } // GetDiskExtents

        /// <summary>
        /// Turns the runs read by GetDiskExtents from clusters into sectors, and frees their buffer.
        /// </summary>
        /// <param name="fileData">The file and its volume.</param>
        /// <param name="diskExtents">The buffer from GetDiskExtents.</param>
        /// <param name="count">Receives the number of runs.</param>
        public static SmallExtent[] GetPhysicalAddressArray(FileData fileData, IntPtr diskExtents, ref int count)
        {
            int extentSize = Marshal.SizeOf(typeof(Extent));

            count = Marshal.ReadInt32(diskExtents, 0);
            SmallExtent[] smallExtents = new SmallExtent[count];
            for (int i = 0; i < count; i++)
            {
                Extent extent = (Extent)Marshal.PtrToStructure(new IntPtr(diskExtents.ToInt64() + ExtentsOffset + i * extentSize), typeof(Extent));
                smallExtents[i].i32NextVcn = (Int32)(extent.i64NextVcn * fileData.uiSectorsPerCluster);
                smallExtents[i].i32Lcn = (Int32)(extent.i64Lcn * fileData.uiSectorsPerCluster);
            } // for
            Marshal.FreeHGlobal(diskExtents);

            return smallExtents;
        } // GetPhysicalAddressArray

        /// <summary>
        /// Reads the byte image kept in LBAData back into SmallExtents.
        /// </summary>
        /// <returns>The extents, or null when the bytes hold none.</returns>
        public static SmallExtent[] ConvertByteArrayToSmallExtents(byte[] lbaData)
        {
            if ((lbaData == null) || (lbaData.Length < SmallExtentSize))
            {
                return null;
            } // if

            SmallExtent[] smallExtents = new SmallExtent[lbaData.Length / SmallExtentSize];
            for (int i = 0; i < smallExtents.Length; i++)
            {
                smallExtents[i].i32NextVcn = BitConverter.ToInt32(lbaData, i * SmallExtentSize);
                smallExtents[i].i32Lcn = BitConverter.ToInt32(lbaData, i * SmallExtentSize + 4);
            } // for

            return smallExtents;
        } // ConvertByteArrayToSmallExtents

        /// <summary>
        /// Compares two buffers byte by byte; two nulls are equal.
        /// </summary>
        public static bool AreBuffersEqual(byte[] buffer1, byte[] buffer2)
        {
            if ((buffer1 == null) || (buffer2 == null))
            {
                return (buffer1 == buffer2);
            } // if

            if (buffer1.Length != buffer2.Length)
            {
                return false;
            } // if

            for (int i = 0; i < buffer1.Length; i++)
            {
                if (buffer1[i] != buffer2[i])
                {
                    return false;
                } // if
            } // for

            return true;
        } // AreBuffersEqual

        /// <summary>
        /// Turns the runs into the device's sector ranges: each run starts at its i32Lcn and holds
        /// the sectors between the previous run's i32NextVcn (0 for the first) and its own.
        /// </summary>
        public static READYDRIVE_LBA_RANGE[] ConvertToReadyDriveRange(SmallExtent[] smallExtents)
        {
            READYDRIVE_LBA_RANGE[] ranges = new READYDRIVE_LBA_RANGE[smallExtents.Length];
            Int32 previousVcn = 0;
            for (int i = 0; i < smallExtents.Length; i++)
            {
                ranges[i].lba.LowerLBA = (UInt32)smallExtents[i].i32Lcn;
                ranges[i].lba.UpperLBA = 0;
                ranges[i].Count = (UInt32)(smallExtents[i].i32NextVcn - previousVcn);
                previousVcn = smallExtents[i].i32NextVcn;
            } // for

            return ranges;
        } // ConvertToReadyDriveRange

        /// <summary>
        /// Releases the runs' sector ranges from the cache.
        /// </summary>
        /// <param name="smallExtents">The runs, as read back from LBAData.</param>
        /// <param name="errors">Receives the number of ranges the device could not release.</param>
        /// <returns>0 on success, else Status_Error_DeviceIoControlFailed.</returns>
        public static int UnPinLBAArray(SmallExtent[] smallExtents, ref UInt32 errors)
        {
            errors = HWInterface.UnpinLBARanges(ConvertToReadyDriveRange(smallExtents));

            return (errors == 0) ? 0 : (int)SmartPinError.Status_Error_DeviceIoControlFailed;
        } // UnPinLBAArray
    }
}
