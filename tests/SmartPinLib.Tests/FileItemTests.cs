/*
 * Checks an ApplicationFileItem built from a path: the name, extension and length it reads from
 * the file, and its equality and hash, which ignore the case of the path but count Enabled. It
 * also checks which paths the constructor refuses and when the enabled event fires. Each test gets
 * its own folder from TempFolder.
 */
using System;
using System.IO;

using Intel.SmartPinLib.ProfileManager;
using Xunit;

namespace Intel.SmartPinLib.Tests
{
    /// <summary>A file item from a path.</summary>
    public class FileItemTests : TempFolder
    {
        [Fact]
        public void FileItemReadsTheFileAndComparesByPathAndEnabled()
        {
            string path = NewFile("Tool.Exe", 1234);

            ApplicationFileItem item = new ApplicationFileItem(path);
            // Upper-casing the whole path, folder included, shows that the comparison ignores
            // case, since the two items are still expected to be equal.
            ApplicationFileItem sameFile = new ApplicationFileItem(path.ToUpperInvariant());

            Assert.Equal("Tool.Exe", item.Name);
            Assert.Equal(".Exe", item.Type);
            Assert.Equal(1234UL, item.ActualSize);
            Assert.True(item == sameFile);
            Assert.Equal(item.GetHashCode(), sameFile.GetHashCode());
            // Now only Enabled differs, and both == and Equals must report the items as unequal.
            sameFile.Enabled = false;
            Assert.False(item == sameFile);
            Assert.False(item.Equals(sameFile));
        }

        [Fact]
        public void FileItemRefusesEmptyPathsAndTheSystemsOwnFiles()
        {
            Assert.Throws<ArgumentException>(() => new ApplicationFileItem(""));
            Assert.Throws<ArgumentException>(() => new ApplicationFileItem(Path.Combine(m_folder, "$MFT")));
            Assert.Throws<ArgumentException>(() => new ApplicationFileItem(Path.Combine(m_folder, "PageFile.SYS")));
        }

        [Fact]
        public void EnabledRaisesItsEventOnlyWhenItChanges()
        {
            ApplicationFileItem item = new ApplicationFileItem(NewFile("a.dll", 10));
            int raised = 0;
            item.OnEnabledChangedEvent += (sender, e) => { raised++; Assert.Same(item, e.AppFile); };

            // Setting the value the item already holds, true as this test expects, must raise
            // nothing.
            item.Enabled = true;
            Assert.Equal(0, raised);
            item.Enabled = false;
            Assert.Equal(1, raised);
        }
    }
}
