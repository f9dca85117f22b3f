/*
 * Captures what Trace sends to listeners while an action runs, and checks what AsmDebug lets
 * through. A warning from a released tracer whose switch allows it must appear. An info line above
 * the switch's level, any line from an unreleased tracer and a forced line from an unnamed tracer
 * must not. Each line carries the thread id and the tracer's name. WriteLineIf writes an ASSERT
 * line only for true, and DebugTraces.Print must also reach Trace.
 */
using System.Diagnostics;
using System.Text;
using System.Threading;

using Intel.DebugTrace;
using Intel.SmartPinLib.Utility;
using Xunit;

namespace Intel.SmartPinLib.Tests
{
    /// <summary>Tracing.</summary>
    public class TracingTests
    {
        /// <summary>Keeps what is traced while a test runs.</summary>
        private class Recorder : TraceListener
        {
            /// <summary>
            /// Trace calls listeners on whichever thread is tracing, so both appending and reading
            /// take the builder's lock.
            /// </summary>
            private readonly StringBuilder m_text = new StringBuilder();

            public string Text
            {
                get { lock (m_text) { return m_text.ToString(); } }
            }

            public override void Write(string message)
            {
                lock (m_text) { m_text.Append(message); }
            }

            public override void WriteLine(string message)
            {
                lock (m_text) { m_text.AppendLine(message); }
            }
        }

        private static string Record(System.Action trace)
        {
            Recorder recorder = new Recorder();
            Trace.Listeners.Add(recorder);
            try
            {
                trace();
            }
            finally
            {
                // The listener is removed in finally, so even an action that throws leaves it
                // unable to catch the traces of later tests.
                Trace.Listeners.Remove(recorder);
            }
            return recorder.Text;
        }

        [Fact]
        public void AsmDebugTracesOnlyWhatItsSwitchAndReleaseAllow()
        {
            AsmDebug released = new AsmDebug("Pinning", "pinning traces", true);
            // At Warning the switch passes warnings and holds back info lines.
            released.switchObject.Level = TraceLevel.Warning;
            AsmDebug unreleased = new AsmDebug("Hidden", "hidden traces", false);
            // Verbose would pass every level, so only the release flag can keep this error line
            // out.
            unreleased.switchObject.Level = TraceLevel.Verbose;

            string text = Record(() =>
            {
                released.TraceWarningLine(" warned");
                released.TraceInfoLine(" informed");
                unreleased.TraceErrorLine(" unreleased");
                new AsmDebug().TraceForceLine(" unnamed");
            });

            // The prefix puts the thread id and the tracer's name in brackets, followed by the
            // message with its own leading space.
            Assert.Contains("[" + Thread.CurrentThread.ManagedThreadId + ": Pinning] warned", text);
            Assert.DoesNotContain("informed", text);
            Assert.DoesNotContain("unreleased", text);
            Assert.DoesNotContain("unnamed", text);
        }

        [Fact]
        public void AsmDebugWritesItsAssertOnlyWhenAsked()
        {
            string text = Record(() =>
            {
                AsmDebug.WriteLineIf(false, "not asked");
                AsmDebug.WriteLineIf(true, "asked");
            });

            // WriteLineIf has no tracer name, so its prefix holds only the thread id, followed by
            // a colon.
            Assert.Contains("[" + Thread.CurrentThread.ManagedThreadId + "] : ", text);
            Assert.Contains(" ASSERT", text);
            Assert.Contains("asked", text);
            Assert.DoesNotContain("not asked", text);
        }

        [Fact]
        public void DebugTracesPrintsAnError()
        {
            // The error level is the one expected to always reach Trace, so the message must
            // appear in full.
            string text = Record(() => DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, "pinning failed"));

            Assert.Contains("pinning failed", text);
        }
    }
}
