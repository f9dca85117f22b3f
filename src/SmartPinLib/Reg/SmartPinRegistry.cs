/*
 * Reads and writes values under the service's key in HKEY_LOCAL_MACHINE, whose path is built from
 * the service name. GetSmartPinKey opens that key, either read-only or, by default, created and
 * writable. The typed Get and Set helpers then act on the key the caller passes in, and the caller
 * closes it, as SetCurrentProfile and GetCurrentProfile do for the stored current profile name.
 * Except for SetStringValue, the helpers catch exceptions, log them and report failure through a
 * bool result instead of throwing. Constructing an instance only checks, by listing installed
 * services, that a service with the expected name exists.
 */
using System;
using Microsoft.Win32;
using System.ServiceProcess;
using Intel;
using Intel.DebugTrace;

namespace Intel.SmartPinLib.Reg
{
    public class SmartPinRegistry
    {
        static string SERVICE_NAME = "ITMService";
        /// <summary>
        /// The key path follows the service name, so changing SERVICE_NAME moves where every value
        /// is stored and also what the constructor looks for among installed services.
        /// </summary>
        public static string SMARTPIN_KEY = "SYSTEM\\CurrentControlSet\\Services\\" + SERVICE_NAME;
        public static string LAST_UPDATE_TIME_VALUE_KEY = "ServiceLastUpdateTime";
        public static string START_UP_VALUE_KEY = "ProfileManagerStartUp";
        public static string SMARTPIN_CURRENTPROFILE_KEY = "ProfileManagerCurrenProfile";

        public SmartPinRegistry()
        {
            // This is only a diagnostic: the instance behaves the same whether or not the check
            // passes, since every other public member is static.
            if (!IsExpectedServiceInstalled())
            {
                // If somebody made a mistake with the key value,let the UI know that.
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "IsExpectedServiceInstalled() retuns false !!!");
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "Service key used to store data is :");
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "   " + SMARTPIN_KEY);
                DebugTraces.MessageBox("WARNING: SnowRegistry: registry key location is wrong.\n " +
                    "Current key location:\n" +
                    SMARTPIN_KEY);
            }
        }

        public static Microsoft.Win32.RegistryKey GetSmartPinKey()
        {
            // Defaults to writable, which creates the key if it is absent and needs write access
            // to HKEY_LOCAL_MACHINE.
            return GetSmartPinKey(true);
        }
         
        // Return the registry key for the service.
        public static Microsoft.Win32.RegistryKey GetSmartPinKey(bool bWriteable)
        {
            RegistryKey rk = null;
            // Any failure, such as denied access, is logged and leaves rk null, so callers must
            // test for null and must close any non-null key they get back.
            try
            {
                if (bWriteable == false)
                {
                    rk = Registry.LocalMachine.OpenSubKey(SMARTPIN_KEY);
                }
                else
                {
                    // CreateSubKey opens an existing key or creates a new one, and returns it
                    // writable.
                    rk = Registry.LocalMachine.CreateSubKey(SMARTPIN_KEY);
                }
            }
            catch (Exception e)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "GetSmartPinKey: " + e.ToString());
            }
            if (rk == null)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING,
                    "GetSmartPinKey: SmartPin key not found");
            }
            return rk;
        }

        //************************************************************
        //
        // GetBoolValue()
        //
        // Return a boolean value, true = 1, false =0
        // Return true if success, false for not       
        public static bool GetBoolValue(
            RegistryKey rk,
            string strValueName,
            ref bool bDefault)
        {
            bool bRetVal = true;
            try
            {
                // A missing value makes GetValue return null and the unboxing throws, and a value
                // not stored as a 32-bit integer, such as a string, throws too. Either way
                // bDefault is left unchanged and false is returned. Any nonzero number counts as
                // true, so a stored 2 gives true.
                int iTmp = (int)rk.GetValue(strValueName);
                if (iTmp == 0)
                {
                    bDefault = false;
                }
                else
                {
                    bDefault = true;
                }
            }
            catch (Exception e)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "GetBoolValue: " + e.ToString());
                bRetVal = false;
            }

            return bRetVal;
        }

        //************************************************************
        //
        // GetIntValue()
        // 
        // Parameter:
        //  rk: the service's registry key
        //  strValueName: anem of the value item 
        //  iDefault: return value 
        //
        // Return true if success, false for not       
        public static bool GetIntValue(
            RegistryKey rk,
            string strValueName,
            ref int iDefault)
        {
            bool bRetVal = true;
            try
            {
                // Same unboxing rule as GetBoolValue: only a DWORD value succeeds. On failure
                // iDefault keeps the caller's value, so the passed-in value works as a fallback
                // default.
                iDefault = (int)rk.GetValue(strValueName);
            }
            catch (Exception e)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "GetIntValue: " + e.ToString());
                bRetVal = false;
            }

            return bRetVal;
        }

        //************************************************************
        //
        // SetBoolValue()
        public static bool SetBoolValue(
            RegistryKey rk,
            string strValueName,
            bool bValue)
        {
            bool bRetVal = true;

            try
            {
                int iValue = 0;
                if (bValue)
                {
                    iValue = 1;
                }

                // The value is stored as an int, so SetValue writes a DWORD that GetBoolValue can
                // read back as 0 or 1.
                rk.SetValue(strValueName, iValue);
            }
            catch (Exception e)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "SetBoolValue: " + e.ToString());
                bRetVal = false;
            }

            return bRetVal;

        }

        //************************************************************
        //
        // SetIntValue()
        public static bool SetIntValue(
            RegistryKey rk,
            string strValueName,
            int nValue)
        {
            bool bRetVal = true;
            try
            {
                // An int is written as a DWORD, which is the form GetIntValue unboxes.
                rk.SetValue(strValueName, nValue);
            }
            catch (Exception e)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "SetIntValue: " + e.ToString());
                bRetVal = false;
            }

            return bRetVal;
        }

        //************************************************************
        //
        // SetStringValue()
        // 
        public static void SetStringValue(
            ref RegistryKey rk,
            string strValueName,
            string strValue)
        {
            // A null value is skipped, leaving any existing entry as it is. Unlike the other
            // setters there is no try, so a failed write, for example on a key opened read-only,
            // throws to the caller.
            if (strValue != null)
            {
                rk.SetValue(strValueName, strValue);
            }
        }

        //************************************************************
        //
        // GetStringValue()
        //
        public static bool GetStringValue(
            RegistryKey rk,
            string strValueName,
            ref string iDefault)
        {
            bool bRetVal = true;
            try
            {
                // A missing value sets iDefault to null, while a non-string value throws and is
                // caught, leaving iDefault as passed in.
                iDefault = (string)rk.GetValue(strValueName);
            }
            catch (Exception e)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                    "GetStringValue: " + e.ToString());
                bRetVal = false;
            }

            // This might be because the value is not set yet in the registry
            if (iDefault == null)
            {
                bRetVal = false;
            }

            return bRetVal;
        }

        private bool IsExpectedServiceInstalled()
        {
            bool bRetVal = false;

            // GetServices lists services on the local machine; the string comparison is
            // case-sensitive, so an entry with different casing is not matched.
            ServiceController[] scServices = ServiceController.GetServices();

            foreach (ServiceController s in scServices)
            {
                if (s.ServiceName == SERVICE_NAME)
                {
                    bRetVal = true;
                    break;
                }
            }
            return bRetVal;
        }

        //************************************************************
        //
        // SetCurrentProfile() and GetCurrentProfile() this support for Management DLL for logout or shutdown
        // this profile name is only for Smart Pin profile manage , not for active profile 
        public static void SetCurrentProfile(string ProfileName)
        {
            // Opens the key writable, so this may create the service key if it is missing; if the
            // key cannot be opened, the name is silently not saved.
            RegistryKey rk = GetSmartPinKey();
            if (rk != null)
            {
                // A null ProfileName writes nothing, so the previously stored name remains.
                SetStringValue(ref rk, SMARTPIN_CURRENTPROFILE_KEY, ProfileName);
                rk.Close();
            }
        }

        // GetCurrentProfile return current profile name, if the key does not exist it will return an empty string
        public static string GetCurrentProfile()
        {
            // Opened read-only, so a read needs no elevated rights and never creates the key.
            RegistryKey rk = GetSmartPinKey(false);
            string strCurrentProfile = "";

            if (rk != null)
            {
                // GetStringValue can leave null or the initial empty string on failure. Resetting
                // here guarantees a non-null result, so callers get an empty string when the key
                // or value is missing or is not a string.
                if (!GetStringValue(rk, SMARTPIN_CURRENTPROFILE_KEY, ref strCurrentProfile))
                {
                    strCurrentProfile = "";
                }
                rk.Close();
            }
            return strCurrentProfile;
        }
    }
}
