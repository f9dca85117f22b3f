/*
 * Runs shell scripts under AppProfiler and checks the files that GetAppFiles reports: each one
 * rooted and existing, none repeated when case is ignored, the script's interpreter among them,
 * and the list sorted when a flag asks for it. The program must be ended by the time GetAppFiles
 * returns, and a program that does not exist makes it throw Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Intel.SmartPin;
using Xunit;

namespace Intel.SmartPinLib.Tests
{
    /// <summary>The files an application uses when it runs.</summary>
    public class ProfilerTests : TempFolder
    {
        /// <summary>Writes an executable shell script into the test's folder.</summary>
        private string NewScript(string name, string body)
        {
            string path = Path.Combine(m_folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body);
            // Waiting for chmod makes sure the script is executable before the profiler starts it.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void GetAppFilesListsTheFilesOfTheRunningProgramAndEndsIt()
        {
            // The script notes its interpreter and its process id in its working directory.
            AppProfiler profiler = new AppProfiler(NewScript("app.sh", "readlink /proc/$$/exe > interpreter\necho $$ > pid\nsleep 1\nexec sleep 20\n"));
            // The script writes its notes into this folder, and they are read back below.
            profiler.WorkingDirectory = m_folder;

            string[] files = profiler.GetAppFiles(new SortByFlag[] { });

            Assert.All(files, file => Assert.True(Path.IsPathRooted(file) && File.Exists(file), file));
            Assert.Equal(files.Length, files.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Contains(File.ReadAllText(Path.Combine(m_folder, "interpreter")).Trim(), files);
            int pid = int.Parse(File.ReadAllText(Path.Combine(m_folder, "pid")));
            // GetProcessById throws ArgumentException when no such process is running, so the
            // script must have been ended before its 20-second sleep finished.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }

        [Fact]
        public void GetAppFilesSortsByTheFlagsGiven()
        {
            // Found first: the interpreter (sh), then a copy of sleep named to sort before it.
            string renamedSleep = Path.Combine(m_folder, "a_sleep");
            File.Copy("/bin/sleep", renamedSleep);
            AppProfiler profiler = new AppProfiler(NewScript("app.sh", "sleep 1\nchmod +x " + renamedSleep + "\nexec " + renamedSleep + " 20\n"));

            string[] names = profiler.GetAppFiles(new SortByFlag[] { SortByFlag.Name }).Select(Path.GetFileName).ToArray();

            // Only sh and a_sleep are expected, and the names go into the message to show anything
            // else that was found.
            Assert.True(names.Length == 2, string.Join(",", names));
            // Sorted by name, a_sleep comes before sh, even though sh was found first.
            Assert.Equal("a_sleep", names[0]);
        }

        [Fact]
        public void GetAppFilesThrowsForAProgramThatDoesNotExist()
        {
            Assert.Throws<Win32Exception>(() => new AppProfiler(Path.Combine(m_folder, "missing")).GetAppFiles(new SortByFlag[] { }));
        }
    }
}
