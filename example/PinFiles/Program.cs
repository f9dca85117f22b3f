/*
 * Pins each file named on the command line as a stand-alone ApplicationFileItem, then prints the
 * cache's free bytes, the file's sector ranges and whether it needs an update. A file that throws
 * is reported and counted. A file is kept for unpinning once its Pin has returned, even if a later
 * step for it throws. The exit code is 1 when any file failed.
 */
using System;
using System.Collections.Generic;

using Intel.SmartPin;
using Intel.SmartPinLib.ProfileManager;

namespace Intel.SmartPinLib.Example
{
    /// <summary>
    /// Pins the files named on the command line, shows what the cache holds, then unpins them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            List<ApplicationFileItem> pinnedFiles = new List<ApplicationFileItem>();
            int failures = 0;

            foreach (string path in args)
            {
                try
                {
                    ApplicationFileItem appFile = new ApplicationFileItem(path);
                    // As a profile without other holders: no other item has the file pinned, and
                    // nobody else keeps it in the cache.
                    appFile.IsFilePinnedCallback = file => null;
                    appFile.SafeToUnpinCallback = file => true;
                    appFile.Pin();
                    pinnedFiles.Add(appFile);

                    Console.WriteLine("{0}: pinned, {1} bytes free in the cache", appFile.Path, FreeSize());
                    // A null from GetLBAData is replaced by an empty array, so no ranges are
                    // printed.
                    foreach (READYDRIVE_LBA_RANGE range in appFile.GetLBAData() ?? new READYDRIVE_LBA_RANGE[0])
                    {
                        // The two 32-bit halves make the 64-bit sector number; UpperLBA 1 and
                        // LowerLBA 5 give 4294967301.
                        Console.WriteLine("  LBA {0}, {1} sectors", ((UInt64)range.lba.UpperLBA << 32) | range.lba.LowerLBA, range.Count);
                    }
                    Console.WriteLine("  needs update: {0}", appFile.NeedsUpdate());
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("{0}: {1}", path, ex.Message);
                    failures++;
                }
            }

            // Unpinning starts only after every argument is processed, so the free sizes printed
            // during pinning count all earlier pinned files.
            foreach (ApplicationFileItem appFile in pinnedFiles)
            {
                appFile.Unpin();
                Console.WriteLine("{0}: unpinned, {1} bytes free in the cache", appFile.Path, FreeSize());
            }

            return (failures == 0) ? 0 : 1;
        }

        private static UInt64 FreeSize()
        {
            UInt64 freeSize = 0;
            HWInterface.GetAppPinFreeSize(ref freeSize);
            return freeSize;
        }
    }
}
