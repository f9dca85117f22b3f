using System;
using System.IO;

namespace Intel.SmartPinLib.Tests
{
    /// <summary>
    /// A folder of its own for each test, removed afterwards.
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string m_folder = Path.Combine(Path.GetTempPath(), "SmartPinTests." + Guid.NewGuid().ToString("N"));

        protected TempFolder()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Creates a file of the given length (sparse where the file system allows).
        /// </summary>
        protected string NewFile(string name, long length)
        {
            string path = Path.Combine(m_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
            {
                stream.SetLength(length);
            }
            return path;
        }

        protected static void Resize(string path, long length)
        {
            using (FileStream stream = File.OpenWrite(path))
            {
                stream.SetLength(length);
            }
        }
    }
}
