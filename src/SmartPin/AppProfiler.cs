#region File Header
/*
 FILENAME:       AppProfiler.cs

 PURPOSE:        Finds the files an application uses when it runs

*/
#endregion File Header

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using Intel.DebugTrace;

namespace Intel.SmartPin
{
    /// <summary>
    /// Starts the application, collects the files it loads while it runs (its modules, the main
    /// module included), and ends it after a bounded time.
    /// </summary>
    public class AppProfiler
    {
        /// <summary>
        /// How long the application is watched, in milliseconds.
        /// </summary>
        private const int ProfilingTime = 3000;

        /// <summary>
        /// How often its modules are read while it runs, in milliseconds.
        /// </summary>
        private const int SamplingInterval = 100;

        private string m_appPath;
        private string m_workingDirectory;
        private SortByFlag[] m_sortFlags;

        /// <param name="appPath">Path of the application's executable.</param>
        public AppProfiler(string appPath)
        {
            m_appPath = appPath;
        } // ctor

        /// <summary>
        /// The folder the application is started in; by default the caller's.
        /// </summary>
        public string WorkingDirectory
        {
            get { return m_workingDirectory; }
            set { m_workingDirectory = value; }
        } // WorkingDirectory

        /// <summary>
        /// Runs the application and returns the full paths of the files it loaded, each once.
        /// Throws when the application cannot be started; it is never left running.
        /// </summary>
        /// <param name="sortFlags">The keys to sort by, in order; none keeps the order found.</param>
        public string[] GetAppFiles(SortByFlag[] sortFlags)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(m_appPath);
            startInfo.UseShellExecute = false;
            if (!String.IsNullOrEmpty(m_workingDirectory))
            {
                startInfo.WorkingDirectory = m_workingDirectory;
            } // if

            List<string> appFiles = new List<string>();
            using (Process process = Process.Start(startInfo))
            {
                try
                {
                    // Sampled only after the first interval: on Mono the new process may still be
                    // a copy of this one, its program not yet loaded, when Start returns.
                    Stopwatch watch = Stopwatch.StartNew();
                    while (!process.WaitForExit(SamplingInterval) && (watch.ElapsedMilliseconds < ProfilingTime))
                    {
                        AddModules(process, appFiles);
                    } // while
                } // try
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit();
                    } // if
                } // finally
            } // using

            // No keys keep the order found: List.Sort is not stable, so it is not called then.
            if (sortFlags.Length != 0)
            {
                m_sortFlags = sortFlags;
                appFiles.Sort(new Comparison<string>(CompareBy));
            } // if

            return appFiles.ToArray();
        } // GetAppFiles

        #region Private Methods
        /// <summary>
        /// Adds the files of the modules the process has loaded so far that are not in the list yet.
        /// </summary>
        private static void AddModules(Process process, List<string> appFiles)
        {
            try
            {
                process.Refresh();
                foreach (ProcessModule module in process.Modules)
                {
                    if (File.Exists(module.FileName))
                    {
                        string filePath = Path.GetFullPath(module.FileName);
                        bool isListed = false;
                        foreach (string appFile in appFiles)
                        {
                            if (String.Compare(appFile, filePath, true/*ignoreCase*/) == 0)
                            {
                                isListed = true;
                                break;
                            } // if
                        } // foreach

                        if (!isListed)
                        {
                            appFiles.Add(filePath);
                        } // if
                    } // if
                } // foreach
            } // try
            catch (InvalidOperationException ex)
            {
                // The process ended while its modules were read.
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO, String.Format("[AppProfiler.AddModules] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()));
            } // catch
            catch (Win32Exception ex)
            {
                // The process ended while its modules were read.
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO, String.Format("[AppProfiler.AddModules] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()));
            } // catch
        } // AddModules

        /// <summary>
        /// Compares two files by each key of m_sortFlags in turn.
        /// </summary>
        private int CompareBy(string path1, string path2)
        {
            foreach (SortByFlag sortFlag in m_sortFlags)
            {
                int result;
                switch (sortFlag)
                {
                    case SortByFlag.Name:
                        result = String.Compare(Path.GetFileName(path1), Path.GetFileName(path2), true/*ignoreCase*/);
                        break;
                    case SortByFlag.Type:
                        result = String.Compare(Path.GetExtension(path1), Path.GetExtension(path2), true/*ignoreCase*/);
                        break;
                    case SortByFlag.Size:
                        result = new FileInfo(path1).Length.CompareTo(new FileInfo(path2).Length);
                        break;
                    default:
                        result = String.Compare(path1, path2, true/*ignoreCase*/);
                        break;
                } // switch

                if (result != 0)
                {
                    return result;
                } // if
            } // foreach

            return 0;
        } // CompareBy
        #endregion
    }
}
