/*
 * Runs ApplicationFileItem's pin, unpin and dry-run paths against the cache, and judges each one
 * by the free size that HWInterface.GetAppPinFreeSize reports before and after. LBAData holds 8
 * bytes a run, the layout PinFileToCache writes, and GetLBAData gives the matching sector ranges.
 * The tests check that a refused pin disables the item and pins nothing, that a second holder
 * reuses the first holder's ranges, that a file without runs gets a one-byte placeholder, and that
 * LBAData and the size survive XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using Intel.SmartPin;
using Intel.SmartPin.ErrorCodes;
using Intel.SmartPinLib.ProfileManager;
using Xunit;

namespace Intel.SmartPinLib.Tests
{
    /// <summary>The tests that read the cache's free size, which the whole process shares, run one at a time.</summary>
    [CollectionDefinition("Cache", DisableParallelization = true)]
    public class CacheCollection
    {
    }

    /// <summary>Pinning a file into the cache, unpinning it, the dry run, the checks, the XML.</summary>
    [Collection("Cache")]
    public class PinTests : TempFolder
    {
        /// <summary>A file item as a profile without other holders sets it up.</summary>
        private static ApplicationFileItem NewItem(string path)
        {
            // A null answer from IsFilePinnedCallback means that no other holder has the file's
            // ranges, and a true answer from SafeToUnpinCallback lets Unpin release them; tests
            // replace either one to act as another holder.
            ApplicationFileItem item = new ApplicationFileItem(path);
            item.IsFilePinnedCallback = file => null;
            item.SafeToUnpinCallback = file => true;
            return item;
        }

        private static UInt64 FreeSize()
        {
            UInt64 freeSize = 0;
            HWInterface.GetAppPinFreeSize(ref freeSize);
            return freeSize;
        }

        private static UInt64 Bytes(READYDRIVE_LBA_RANGE[] ranges)
        {
            // Counts are in 512-byte sectors, the unit CacheDevice.FreeBytes also uses, so the sum
            // gives the bytes that the ranges take in the cache.
            return (UInt64)ranges.Sum(range => (long)range.Count) * 512;
        }

        [Fact]
        public void PinPinsTheFilesRangesAndUnpinGivesThemBack()
        {
            ApplicationFileItem item = NewItem(NewFile("a.dll", 10000));
            UInt64 freeBefore = FreeSize();

            item.Pin();
            READYDRIVE_LBA_RANGE[] ranges = item.GetLBAData();

            Assert.Equal(ranges.Length * 8, item.LBAData.Length);
            // Whole 4096-byte clusters are pinned, so 10000 bytes need 3 clusters, which is 12288
            // bytes: at least the file's length and less than one cluster more.
            Assert.InRange(Bytes(ranges), 10000UL, 10000UL + 4096);
            // The drop must be exact, which holds only because the Cache collection runs these
            // tests one at a time.
            Assert.Equal(freeBefore - Bytes(ranges), FreeSize());
            Assert.False(item.NeedsUpdate());

            item.Unpin();
            Assert.Null(item.LBAData);
            Assert.Equal(freeBefore, FreeSize());
        }

        [Fact]
        public void AFileLargerThanAFragmentPinsSeveralRanges()
        {
            // 5 MiB is 1280 clusters of 4096 bytes, and at 256 clusters a fragment that makes 5
            // runs.
            ApplicationFileItem item = NewItem(NewFile("large.dll", 5 * 1024 * 1024));

            item.Pin();
            READYDRIVE_LBA_RANGE[] ranges = item.GetLBAData();
            item.Unpin();

            Assert.True(ranges.Length > 1);
            // 5 MiB is a whole number of clusters, so the pinned bytes match it exactly.
            Assert.Equal(5UL * 1024 * 1024, Bytes(ranges));
            // Distinct first sectors show that no two runs start at the same place.
            Assert.Equal(ranges.Length, ranges.Select(range => range.lba.LowerLBA).Distinct().Count());
        }

        [Fact]
        public void PinRefusesAndDisablesTheFile()
        {
            ApplicationFileItem tooLarge = NewItem(NewFile("too-large.bin", (long)FreeSize() + 1));
            string gonePath = NewFile("gone.dll", 100);
            ApplicationFileItem gone = NewItem(gonePath);
            File.Delete(gonePath);
            ApplicationFileItem otherDrive = NewItem(NewFile(Path.Combine("Z:", "other.dll"), 100));
            // Grows past the cache's room after its size was taken, so only the device refuses it.
            string grownPath = NewFile("grown.bin", 100);
            ApplicationFileItem grown = NewItem(grownPath);
            Resize(grownPath, (long)FreeSize() + 4096);
            UInt64 freeBefore = FreeSize();

            // Each item fails for a different reason, yet every one must throw, end up disabled
            // and keep no LBAData.
            foreach (ApplicationFileItem item in new[] { tooLarge, gone, otherDrive, grown })
            {
                ApplicationFileItemPinException ex = Assert.Throws<ApplicationFileItemPinException>(() => item.Pin());
                Assert.False(item.Enabled);
                Assert.Null(item.LBAData);
                // Only the grown file gets as far as the device; the three earlier refusals are
                // expected to carry Status_Success as their code.
                Assert.Equal((item == grown) ? SmartPinError.Status_Error_DeviceIoControlFailed : SmartPinError.Status_Success, ex.SystemErrorCode);
            }
            // The grown file pins nothing at all, because CacheDevice.Pin takes either all of the
            // ranges or none of them.
            Assert.Equal(freeBefore, FreeSize());
        }

        [Fact]
        public void PinTakesTheRangesOfAnotherHolderWithoutTheDevice()
        {
            string path = NewFile("shared.dll", 3000);
            ApplicationFileItem first = NewItem(path);
            ApplicationFileItem second = NewItem(path);
            // second learns first's LBAData through its callback, so its Pin is expected to reuse
            // that same array instead of pinning again.
            second.IsFilePinnedCallback = file => first.LBAData;
            UInt64 freeBefore = FreeSize();
            first.Pin();
            UInt64 freeAfterFirst = FreeSize();

            second.Pin();
            Assert.Same(first.LBAData, second.LBAData);
            second.SafeToUnpinCallback = file => false;
            // Since release is not safe, second's Unpin leaves first's ranges pinned and the free
            // size stays where first left it.
            second.Unpin();
            Assert.Equal(freeAfterFirst, FreeSize());

            first.Unpin();
            Assert.Equal(freeBefore, FreeSize());
        }

        [Fact]
        public void UnpinReleasesOnlyWhenSafeAndThrowsTheDeviceError()
        {
            ApplicationFileItem item = NewItem(NewFile("a.dll", 3000));
            UInt64 freeBefore = FreeSize();
            item.Pin();
            byte[] lbaData = item.LBAData;

            // Refused by the callback, Unpin still clears LBAData but leaves the sectors pinned.
            item.SafeToUnpinCallback = file => false;
            item.Unpin();
            Assert.Null(item.LBAData);
            Assert.True(FreeSize() < freeBefore);

            // Putting LBAData back by hand lets Unpin release the same ranges this time.
            item.LBAData = lbaData;
            item.SafeToUnpinCallback = file => true;
            item.Unpin();
            Assert.Equal(freeBefore, FreeSize());

            // The ranges are no longer pinned, so releasing them again is a device error.
            item.LBAData = lbaData;
            ApplicationFileItemUnpinException ex = Assert.Throws<ApplicationFileItemUnpinException>(() => item.Unpin());
            Assert.NotEqual(0, ex.SystemErrorCode);
            // A failed release leaves LBAData as it was, unlike the refused release above, which
            // cleared it.
            Assert.Same(lbaData, item.LBAData);
        }

        [Fact]
        public void AFileWithoutRunsIsPinnedAsThePlaceholder()
        {
            // A 0-byte file covers 0 clusters and so has no runs, and PinFileToCache then returns
            // Status_Success with lbaData null and count 0.
            ApplicationFileItem item = NewItem(NewFile("empty.ini", 0));
            UInt64 freeBefore = FreeSize();

            item.Pin();
            // Without runs the item stores the single byte 0 instead of null, and GetLBAData gives
            // null for it.
            Assert.Equal(new byte[] { 0 }, item.LBAData);
            Assert.Null(item.GetLBAData());

            // The throwing callback shows that Unpin clears the placeholder without asking whether
            // release is safe.
            item.SafeToUnpinCallback = file => throw new InvalidOperationException("asked for the placeholder");
            item.Unpin();
            Assert.Null(item.LBAData);
            Assert.Equal(freeBefore, FreeSize());
        }

        [Fact]
        public void DryRunStoresAndClearsThePlaceholderWithoutTheDevice()
        {
            // No callbacks: the dry run never calls them.
            ApplicationFileItem item = new ApplicationFileItem(NewFile("a.dll", 3000));
            string gonePath = NewFile("gone.dll", 100);
            ApplicationFileItem gone = new ApplicationFileItem(gonePath);
            File.Delete(gonePath);
            UInt64 freeBefore = FreeSize();

            // The dry run stores the same one-byte placeholder even for a 3000-byte file, and the
            // free size shows nothing reached the cache.
            item.Pin_test();
            Assert.Equal(new byte[] { 0 }, item.LBAData);
            item.Unpin_test();
            Assert.Null(item.LBAData);

            // The dry run still checks that the file exists, and disables the item when it does
            // not.
            Assert.Throws<ApplicationFileItemPinException>(() => gone.Pin_test());
            Assert.False(gone.Enabled);
            Assert.Equal(freeBefore, FreeSize());
        }

        [Fact]
        public void NeedsUpdateOnceTheRunsChangeAndValidateDisablesAMissingFile()
        {
            string path = NewFile("b.dll", 5000);
            ApplicationFileItem item = NewItem(path);
            item.Pin();
            Assert.False(item.NeedsUpdate());

            // 5000 bytes took 2 clusters and 9000 take 3, and the runs are placed from the path
            // and the length, so they change.
            Resize(path, 9000);
            Assert.True(item.NeedsUpdate());
            item.Unpin();

            File.Delete(path);
            int raised = 0;
            item.OnEnabledChangedEvent += (sender, e) => raised++;
            // A missing file still needs an update until Validate disables the item; after that
            // NeedsUpdate is false.
            Assert.True(item.NeedsUpdate());
            Assert.False(item.Validate());
            Assert.False(item.Enabled);
            Assert.Equal(1, raised);
            Assert.False(item.NeedsUpdate());
        }

        [Fact]
        public void XmlKeepsTheRangesAndThePinnedSize()
        {
            string path = NewFile("c.dll", 6000);
            ApplicationFileItem item = NewItem(path);
            item.Pin();
            byte[] lbaData = item.LBAData;
            XmlSerializer serializer = new XmlSerializer(typeof(ApplicationFileItem));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, item);
            item.Unpin();

            // The file is resized after serialising, so a loaded ActualSize of 6000 can only have
            // come from the XML and not from the file, which now holds 9000 bytes.
            Resize(path, 9000);
            ApplicationFileItem loaded = (ApplicationFileItem)serializer.Deserialize(new StringReader(writer.ToString()));

            // LBAData is written as hexadecimal with two digits a byte and no separators, which is
            // what BitConverter.ToString gives once its dashes are removed.
            Assert.Contains("<LBAData>" + BitConverter.ToString(lbaData).Replace("-", "") + "</LBAData>", writer.ToString());
            Assert.Equal(lbaData, loaded.LBAData);
            Assert.Equal(6000UL, loaded.ActualSize);
            Assert.Equal(path, loaded.Path);
            Assert.Equal("c.dll", loaded.Name);
        }
    }
}
