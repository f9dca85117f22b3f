#region File Header
/*
 FILENAME:       SortByFlag.cs

 PURPOSE:        The keys AppProfiler.GetAppFiles sorts the application's files by

*/
#endregion File Header

using System;

namespace Intel.SmartPin
{
    /// <summary>
    /// The keys are applied in the order given; no key keeps the order the files were found in.
    /// </summary>
    public enum SortByFlag
    {
        /// <summary>
        /// The full path, ignoring case.
        /// </summary>
        Path,

        /// <summary>
        /// The file name, ignoring case.
        /// </summary>
        Name,

        /// <summary>
        /// The file extension, ignoring case.
        /// </summary>
        Type,

        /// <summary>
        /// The file size, smallest first.
        /// </summary>
        Size
    }
}
