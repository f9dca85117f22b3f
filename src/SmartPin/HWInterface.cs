#region File Header
/*
 FILENAME:       HWInterface.cs

 PURPOSE:        The one class that talks to the cache device: its free room, and the pinning and
                 unpinning of sector ranges

*/
#endregion File Header

using System;

using Intel.DebugTrace;
using Intel.SmartPin.ErrorCodes;
using Intel.SmartPin.Stubs;

namespace Intel.SmartPin
{
    /// <summary>
    /// Talks to the cache device (here its stand-in, see stubs/CacheDevice.cs).
    /// </summary>
    public static class HWInterface
    {
        /// <summary>
        /// Gets the bytes of the cache that are still free for pinning.
        /// </summary>
        /// <param name="freeSize">Receives the free bytes.</param>
        /// <returns>Status_Success</returns>
        public static SmartPinError GetAppPinFreeSize(ref UInt64 freeSize)
        {
            freeSize = CacheDevice.FreeBytes();
            return SmartPinError.Status_Success;
        }

        /// <summary>
        /// Pins the ranges into the cache.
        /// </summary>
        /// <param name="ranges">The sector ranges to pin.</param>
        /// <returns>Status_Success, or Status_Error_DeviceIoControlFailed when the device refuses.</returns>
        public static SmartPinError PinLBARanges(READYDRIVE_LBA_RANGE[] ranges)
        {
            int deviceError = CacheDevice.Pin(ranges);
            if (deviceError != 0)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, String.Format("[HWInterface.PinLBARanges] The device refused the ranges. Error Code {0}", deviceError));
                return SmartPinError.Status_Error_DeviceIoControlFailed;
            } // if

            return SmartPinError.Status_Success;
        } // PinLBARanges

        /// <summary>
        /// Releases the ranges from the cache.
        /// </summary>
        /// <param name="ranges">The sector ranges to release.</param>
        /// <returns>The number of ranges the device could not release.</returns>
        public static UInt32 UnpinLBARanges(READYDRIVE_LBA_RANGE[] ranges)
        {
            return CacheDevice.Unpin(ranges);
        } // UnpinLBARanges
    }
}
