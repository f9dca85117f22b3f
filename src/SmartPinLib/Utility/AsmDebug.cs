#region File Header
/*
 FILENAME:       AsmDebug.cs

 PURPOSE:        Gives generic enhancements to debug-mode session in C# 

*/
#endregion File Header

using System;
using System.Threading;
using System.Diagnostics;

namespace Intel.SmartPinLib.Utility
{
    /// <summary>
    /// Summary description for AsmDebug.
    /// </summary>
    public class AsmDebug
    {
        /// <summary>
        /// Writes a three-part debug block only when flag is true: a header with the managed thread
        /// id and the calling method's name tagged ASSERT, the full stack trace, and then the text.
        /// Frame 1 is used so the header names the caller rather than this method.
        /// </summary>
        public static void WriteLineIf(bool flag, string text)
        {
            if (flag)
            {
                Debug.WriteLine(Environment.NewLine + "[" + Thread.CurrentThread.ManagedThreadId + "] : " + new StackTrace().GetFrame(1).GetMethod().Name + " ASSERT");
                Debug.WriteLine(new StackTrace().ToString());
                Debug.WriteLine(text);
            }
        }
        /// <summary>
        /// Produces the same output as WriteLineIf without any condition.
        /// </summary>
        public static void WriteLine(string text)
        {
            Debug.WriteLine(Environment.NewLine + "[" + Thread.CurrentThread.ManagedThreadId + "] : " + new StackTrace().GetFrame(1).GetMethod().Name + " ASSERT");
            Debug.WriteLine(new StackTrace().ToString());
            Debug.WriteLine(text);
        }
        /// <summary>
        /// Stays null after the parameterless constructor and is set only by the three-argument
        /// constructor.
        /// </summary>
        protected TraceSwitch traceSwitch;
        public TraceSwitch switchObject
        {
            get
            {
                return this.traceSwitch;
            }
        }
        /// <summary>
        /// Every Trace*Line method writes only when both this flag and bInitialized are true.
        /// </summary>
        private bool bRelease = false;
        private bool bInitialized = false;
        protected string strDisplayName;

        /// <summary>
        /// Leaves the instance uninitialized, so every Trace*Line method writes nothing. Because
        /// &amp;&amp; checks bInitialized first, the null traceSwitch is never read.
        /// </summary>
        public AsmDebug()
        {
            strDisplayName = "(unnamed)";
            this.bInitialized = false;
        }
        /// <summary>
        /// The call to this() sets the default display name first, which is then replaced. The
        /// switch level is looked up under strDisplayName.
        /// </summary>
        public AsmDebug(string strDisplayName, string strDescription, bool bRelease): this()
        {
            this.traceSwitch = new TraceSwitch(strDisplayName, strDescription);
            this.bRelease = bRelease;
            this.strDisplayName = strDisplayName;
            this.bInitialized = true;
        }

        /// <summary>
        /// Writes "[thread: name]text". For example, thread 7, name "Pin" and text "done" give "[7:
        /// Pin]done".
        /// </summary>
        public void TraceInfoLine(string strText)
        {
            if (this.bInitialized && this.traceSwitch.TraceInfo && this.bRelease)
            {
                Trace.WriteLine(string.Format("[{0}: {1}]{2}", System.Threading.Thread.CurrentThread.ManagedThreadId, this.strDisplayName, strText));
            }
        }
        public void TraceErrorLine(string strText)
        {
            if (bInitialized && traceSwitch.TraceError && bRelease)
            {
                 Trace.WriteLine(string.Format("[{0}: {1}]{2}", System.Threading.Thread.CurrentThread.ManagedThreadId, strDisplayName, strText));
            }            
        }
        public void TraceWarningLine(string strText)
        {
            if (bInitialized && traceSwitch.TraceWarning && bRelease)
            {
                 Trace.WriteLine(string.Format("[{0}: {1}]{2}", System.Threading.Thread.CurrentThread.ManagedThreadId, strDisplayName, strText));
            }            
        }
        public void TraceVerboseLine(string strText)
        {
            if (bInitialized && traceSwitch.TraceVerbose && bRelease)
            {
                Trace.WriteLine(string.Format("[{0}: {1}]{2}", System.Threading.Thread.CurrentThread.ManagedThreadId, strDisplayName, strText));
            }            
        }

        /// <summary>
        /// Ignores the switch level and writes whenever the instance is initialized and bRelease is
        /// true.
        /// </summary>
        public void TraceForceLine(string strText)
        {
            if (bInitialized && bRelease)
            {
                Trace.WriteLine(string.Format("[{0}: {1}]{2}", System.Threading.Thread.CurrentThread.ManagedThreadId, strDisplayName, strText));
            }
        }
    }
}
