/*
 * Writes, reads and deletes test values under the key that SmartPinRegistry.GetSmartPinKey opens.
 * The tests check that values read back as written, and that a getter returns false and leaves the
 * caller's value alone when the value is missing or of the wrong type. They also check that the
 * current profile is kept, and that reading it does not create the key. Each test removes what it
 * wrote, in a finally block where it could otherwise be left behind.
 */
using System;

using Intel.SmartPinLib.Reg;
using Microsoft.Win32;
using Xunit;

namespace Intel.SmartPinLib.Tests
{
    /// <summary>The service's settings in the registry.</summary>
    public class RegistryTests
    {
        [Fact]
        public void ValuesAreWrittenAndReadBackUnderTheServicesKey()
        {
            RegistryKey rk = SmartPinRegistry.GetSmartPinKey();
            try
            {
                int number = 0;
                bool flag = false;
                string text = null;

                Assert.True(SmartPinRegistry.SetIntValue(rk, "TestNumber", 42));
                Assert.True(SmartPinRegistry.SetBoolValue(rk, "TestFlag", true));
                // Unlike the int and bool setters, SetStringValue takes the key by ref and returns
                // nothing, so its write is checked only by the read below.
                SmartPinRegistry.SetStringValue(ref rk, "TestText", "profile.xml");

                // The values are read back through a second handle, the read-only one from
                // GetSmartPinKey(false).
                RegistryKey readOnly = SmartPinRegistry.GetSmartPinKey(false);
                Assert.True(SmartPinRegistry.GetIntValue(readOnly, "TestNumber", ref number));
                Assert.True(SmartPinRegistry.GetBoolValue(readOnly, "TestFlag", ref flag));
                Assert.True(SmartPinRegistry.GetStringValue(readOnly, "TestText", ref text));
                Assert.Equal(42, number);
                Assert.True(flag);
                Assert.Equal("profile.xml", text);
            }
            finally
            {
                // With false, DeleteValue does not throw for a value that was never written, as
                // happens when a Set above failed.
                rk.DeleteValue("TestNumber", false);
                rk.DeleteValue("TestFlag", false);
                rk.DeleteValue("TestText", false);
            }
        }

        [Fact]
        public void AMissingOrMistypedValueReadsFalseAndLeavesTheDefault()
        {
            RegistryKey rk = SmartPinRegistry.GetSmartPinKey();
            bool flag = true;
            string text = "default";
            int number = 7;

            Assert.False(SmartPinRegistry.GetBoolValue(rk, "TestMissing", ref flag));
            Assert.False(SmartPinRegistry.GetStringValue(rk, "TestMissing", ref text));
            SmartPinRegistry.SetStringValue(ref rk, "TestMistyped", "seven");
            // A string value is of the wrong type for GetIntValue, so it returns false.
            Assert.False(SmartPinRegistry.GetIntValue(rk, "TestMistyped", ref number));
            rk.DeleteValue("TestMistyped", false);

            // Every failed read left the caller's starting value unchanged.
            Assert.True(flag);
            Assert.Equal(7, number);
        }

        [Fact]
        public void TheCurrentProfileIsKept()
        {
            // The profile found at the start is put back afterwards, so the machine's setting is
            // the same after the test.
            string previous = SmartPinRegistry.GetCurrentProfile();
            try
            {
                SmartPinRegistry.SetCurrentProfile("Games");
                Assert.Equal("Games", SmartPinRegistry.GetCurrentProfile());
            }
            finally
            {
                SmartPinRegistry.SetCurrentProfile(previous);
            }
        }

        [Fact]
        public void ReadingTheCurrentProfileOpensTheKeyReadOnly()
        {
            string serviceKey = SmartPinRegistry.SMARTPIN_KEY;
            // The new key name has a fresh GUID, so no such key exists beforehand and any key
            // created here can be detected.
            SmartPinRegistry.SMARTPIN_KEY = "SOFTWARE\\SmartPinTests." + Guid.NewGuid().ToString("N");
            try
            {
                // Opened for writing, the key would be created here, and denied without elevated rights.
                Assert.Equal("", SmartPinRegistry.GetCurrentProfile());
                // OpenSubKey returns null for a key that does not exist, which shows that the read
                // created nothing.
                Assert.Null(Registry.LocalMachine.OpenSubKey(SmartPinRegistry.SMARTPIN_KEY));
            }
            finally
            {
                // With false, DeleteSubKeyTree does not throw when the key is absent, which is the
                // expected case here.
                Registry.LocalMachine.DeleteSubKeyTree(SmartPinRegistry.SMARTPIN_KEY, false);
                SmartPinRegistry.SMARTPIN_KEY = serviceKey;
            }
        }
    }
}
