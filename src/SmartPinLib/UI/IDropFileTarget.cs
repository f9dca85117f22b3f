using System;

namespace Intel.SmartPinLib.UI
{
    /// <summary>
    /// Implemented by targets that accept files dropped onto them.
    /// </summary>
    public interface IDropFileTarget
    {
        /// <summary>
        /// Adds the dropped files to the target.
        /// </summary>
        /// <param name="files">The dropped files.</param>
        void AddFiles(Array files);
    }
}
