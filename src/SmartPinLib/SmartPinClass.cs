#region File Header
/*
 FILENAME:       SmartPinClass.cs

 PURPOSE:        Pins a file into the cache: finds its runs on the disk and hands their sector
                 ranges to the device

*/
#endregion File Header

using System;

using Intel.SmartPin;
using Intel.SmartPin.ErrorCodes;
using Intel.SmartPin.Stubs;

namespace Intel.SmartPinLib
{
    /// <summary>
    /// Pins single files, and the path and drive rules that pinning rests on.
    /// </summary>
    public static class SmartPinClass
    {
        /// <summary>
        /// Tells whether the drive is the one the system runs from. A drive is everything up to
        /// and including the first colon of a path, so it is "" where paths have no drive letter.
        /// </summary>
        /// <param name="drive">The drive, e.g. "C:".</param>
        /// <returns>True for the system's drive, compared ignoring case.</returns>
        public static bool GetBootDrive(string drive)
        {
            string systemDirectory = Environment.SystemDirectory;
            string bootDrive = systemDirectory.Substring(0, systemDirectory.IndexOf(":", 0) + 1);

            return (String.Compare(drive, bootDrive, true/*ignoreCase*/) == 0);
        } // GetBootDrive

        /// <summary>
        /// Replaces the environment variables in a path, e.g. %ProgramFiles%, with their values.
        /// </summary>
        public static string ExpandPathVariables(string path)
        {
            return Environment.ExpandEnvironmentVariables(path);
        } // ExpandPathVariables

        /// <summary>
        /// Describes the file and the geometry of the volume it lies on.
        /// </summary>
        /// <param name="path">Path of the file.</param>
        public static FileData GetFileData(string path)
        {
            FileData fileData = new FileData();
            fileData.strFilename = System.IO.Path.GetFullPath(path);
            fileData.hVolume = IntPtr.Zero;
            fileData.nTotalLBA = Volume.TotalClusters;
            fileData.uiBytesPerSector = Volume.BytesPerSector;
            fileData.uiSectorsPerCluster = Volume.SectorsPerCluster;
            fileData.uiBytesPerCluster = fileData.uiBytesPerSector * fileData.uiSectorsPerCluster;

            return fileData;
        } // GetFileData

        /// <summary>
        /// Finds the file's runs on the disk and pins their sector ranges into the cache.
        /// </summary>
        /// <param name="path">Path of the file.</param>
        /// <param name="lbaData">Receives the byte image of the file's runs, 8 bytes a run, or null when it has none.</param>
        /// <param name="count">Receives the number of runs.</param>
        /// <param name="pin">False computes lbaData without pinning.</param>
        /// <returns>Status_Success, Status_Error_FileNotFound, or the device's error.</returns>
        public static SmartPinError PinFileToCache(string path, ref byte[] lbaData, ref uint count, bool pin)
        {
            FileData fileData = GetFileData(ExpandPathVariables(path));
            IntPtr diskExtents = IntPtr.Zero;
            SmartPinError status = DefragUtils.GetDiskExtents(fileData, ref diskExtents);
            if (status != SmartPinError.Status_Success)
            {
                return status;
            } // if

            int extentCount = 0;
            SmallExtent[] extents = DefragUtils.GetPhysicalAddressArray(fileData, diskExtents, ref extentCount);
            count = (uint)extentCount;
            lbaData = null;
            if (extentCount == 0)
            {
                return SmartPinError.Status_Success;
            } // if

            if (pin)
            {
                status = HWInterface.PinLBARanges(DefragUtils.ConvertToReadyDriveRange(extents));
                if (status != SmartPinError.Status_Success)
                {
                    return status;
                } // if
            } // if

            lbaData = new byte[extentCount * DefragUtils.SmallExtentSize];
            for (int i = 0; i < extentCount; i++)
            {
                BitConverter.GetBytes(extents[i].i32NextVcn).CopyTo(lbaData, i * DefragUtils.SmallExtentSize);
                BitConverter.GetBytes(extents[i].i32Lcn).CopyTo(lbaData, i * DefragUtils.SmallExtentSize + 4);
            } // for

            return SmartPinError.Status_Success;
        } // PinFileToCache
    }
}
