/*
 * Locates the application's registry key under HKLM and reads or writes typed values there:
 * strings, DWord integers and flags, and QWord dates. Init must run first: it picks
 * RegProductPath, which every open, get and set helper then uses. It also reads the install folder
 * and prepares the Resources output folder under it. Each getter opens the key read-only and each
 * setter opens it writable, and both close the key themselves. A missing key or value gives a
 * default result (empty string, 0, false or DateTime.MinValue) rather than an exception.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;


namespace EvnoNor
{
    public class CRegHelper
    {
        /// <summary>
        /// Supplies eventLog1 for error entries, so Init must set it before any open failure is
        /// logged.
        /// </summary>
        private EvnoNor m_dashboard_service;                
        private string m_strInstallDir;
        /// <summary>
        /// Set by Init to the Resources folder with a trailing backslash; it stays null until Init
        /// gets that far.
        /// </summary>
        private string m_strCurrentOutputDir;


        const string RegProductPath_x86 = @"Software\DALMEVIA\SSD Dashboard";
        /// <summary>
        /// The same product path under Wow6432Node, the 32-bit registry view on 64-bit Windows;
        /// Init tries it only when the plain path is absent.
        /// </summary>
        const string RegProductPath_x64 = @"Software\Wow6432Node\DALMEVIA\SSD Dashboard";
        const string RegInstallFolder = "InstallPath";
        const string RegServiceStatusKey = "ServiceStatus";

        /// <summary>
        /// Empty until Init succeeds; every open, get and set helper reads this path relative to
        /// RegInstalledKey.
        /// </summary>
        public string RegProductPath = "";
       

        /// <summary>
        /// Every assignment shown sets this to HKLM, so both candidate paths are read from the same
        /// hive.
        /// </summary>
        public RegistryKey RegInstalledKey = Registry.LocalMachine;       


        //
        // Entry Points
        //

        public bool Init(EvnoNor dashboard_service)
        {
            m_dashboard_service = dashboard_service;            

            // Detect OS

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(RegProductPath_x86, false);

            // The plain path wins whenever it exists, even if the Wow6432Node path also exists.
            if (regKey != null)
            {
                // 32-bit OS
                RegProductPath = RegProductPath_x86;
                RegInstalledKey = Registry.LocalMachine;
                regKey.Close();
            }
            else
            {
                regKey = Registry.LocalMachine.OpenSubKey(RegProductPath_x64, false);

                if (regKey != null)
                {
                    // 64-bit OS
                    RegProductPath = RegProductPath_x64;
                    RegInstalledKey = Registry.LocalMachine;
                    regKey.Close();
                }
                else
                {
                    // failure
                    m_dashboard_service.eventLog1.WriteEntry("CRegHelper Init: Failed - missing registry keys", EventLogEntryType.Error);
                    // RegProductPath stays empty on this path, and the install and output folders
                    // are not set.
                    return false;
                }
            }

            // get the install folder
            m_strInstallDir = GetValueKey(RegInstallFolder);

            // An empty result means the key or the InstallPath value is missing, or the value is
            // itself empty; all three cases fail Init.
            if (m_strInstallDir == String.Empty)
            {
                // failure
                m_dashboard_service.eventLog1.WriteEntry("CRegHelper Init: Failed - missing registry key for install folder", EventLogEntryType.Error);
                return false;
            }
            else
            {
                // setup the current output data dir
                m_strCurrentOutputDir = m_strInstallDir + "Resources";

                // create the resources folder if does not exist
                if (!Directory.Exists(m_strCurrentOutputDir))
                {
                    // Creates any missing parent folders too; an exception thrown here is not
                    // caught and leaves Init.
                    Directory.CreateDirectory(m_strCurrentOutputDir);
                }

                // add the trailing slash input to our path
                m_strCurrentOutputDir += "\\";
            }

            return true;
        }

        public String GetOutputDirectory()
        {
            return m_strCurrentOutputDir;
        }

        public String GetInstallDirectory()
        {
            return m_strInstallDir;
        }

        public void SetServiceStatus(int state)
        {
            SetIntValueKey(RegServiceStatusKey, state);
        }

        public int GetServiceStatus()
        {
            // Returns 0 when the status value or the key is absent, so 0 also means never set.
            return GetIntValueKey(RegServiceStatusKey);
        }
       
        /// <summary>
        /// Read-only open. Returns null when RegProductPath does not exist or opening throws; the caller
        /// then owns and must close the key.
        /// </summary>
        public RegistryKey openSubKey()
        {

            try
            {
                if (RegInstalledKey != null)
                    return RegInstalledKey.OpenSubKey(RegProductPath);
                else
                    return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                m_dashboard_service.eventLog1.WriteEntry
                ("openSubKey failed for: " + RegProductPath + " Exception: " + ex.Message, EventLogEntryType.Error);

                return null;
            }
        }

        /// <summary>
        /// Opens the same key writable and returns null on failure, as openSubKey does; the caller
        /// must close the key it gets.
        /// </summary>
        public RegistryKey openSubKeyToWrite()
        {

            try
            {
                if (RegInstalledKey != null)
                    return RegInstalledKey.OpenSubKey(RegProductPath, true);
                else
                    return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                m_dashboard_service.eventLog1.WriteEntry
                ("openSubKeyToWrite failed for: " + RegProductPath + " Exception: " + ex.Message, EventLogEntryType.Error);

                return null;
            }
        }

        public bool SetValueKey(string name, string value)
        {
            RegistryKey key = openSubKeyToWrite();

            if (key == null)
            {
                return false;
            }

            // write value
            key.SetValue(name, value, RegistryValueKind.String);

            key.Close();

            return true;
        }

        /// <summary>
        /// Writes the same way as SetIntValueKey and likewise skips the write without reporting it
        /// when the key cannot be opened.
        /// </summary>
        public void SetUsedCacheKey(string name, int value)
        {
            RegistryKey key = openSubKeyToWrite();

            if (key == null)
            {
                return;
            }

            key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);

            key.Close();
        }

        public string GetValueKey(string name)
        {
            RegistryKey key = null;

            string outValue = string.Empty;

            key = openSubKey();

            if (key == null)
            {
                return outValue;
            }

            // The key is closed before the null check, as in GetBoolValueKey.
            object value = key.GetValue(name);

            key.Close();

            if (value == null)
            {
                return outValue;
            }

            outValue = value.ToString();

            return outValue;
        }


        /// <summary>
        /// Unlike GetValueKey, this reads an arbitrary HKLM path given by the caller. It does not
        /// use RegProductPath.
        /// </summary>
        public string GetStringValueKey(string location, string name)
        {
            RegistryKey key = null;

            string outValue = string.Empty;

            // This open is not wrapped in try/catch, so an access exception reaches the caller
            // instead of being logged.
            key = Registry.LocalMachine.OpenSubKey(location);

            if (key == null)
            {
                return outValue;
            }

            object value = key.GetValue(name);

            key.Close();

            if (value == null)
            {
                return outValue;
            }

            outValue = value.ToString();

            return outValue;
        }

        public int GetIntValueKey(string name)
        {

            RegistryKey key;

            int outvalue = 0;

            key = openSubKey();
            if (key == null)
            {
                return outvalue;
            }

            object value = key.GetValue(name);
            key.Close();
            if (value == null)
            {
                return outvalue;
            }

            // Converts a DWord or a numeric string; a non-numeric string value makes
            // Convert.ToInt32 throw, and nothing here catches it.
            outvalue = Convert.ToInt32(value);

            return outvalue;
        }


        public void SetIntValueKey(string name, int value)
        {
            RegistryKey key = openSubKeyToWrite();

            if (key != null)
            {
                key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);

                key.Close();
            }
        }

        public bool SetBoolValueKey(string name, bool value)
        {
            RegistryKey key = openSubKeyToWrite();

            if (key != null)
            {
                // SetValue stores a bool as DWord 1 or 0, which GetBoolValueKey reads back by
                // comparing against "1".
                key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);

                key.Close();

                return true;
            }
            else
            {
                return false;
            }
        }


        public bool GetBoolValueKey(string name)
        {
            bool outValue = false;

            RegistryKey key = openSubKey();
            if (key == null) return outValue;

            object value = key.GetValue(name);

            key.Close();

            if (value == null)
                return outValue;

            // Only a value whose text is exactly "1" reads as true; 0, 2 or "true" all give false.
            if (value.ToString() == "1")
                outValue = true;


            return outValue;
        }

        public bool SetDateKey(string name, DateTime value)
        {
            RegistryKey key = openSubKeyToWrite();

            if (key == null)
            {
                return false;
            }

            // ToBinary packs the ticks and the DateTimeKind into one long, so GetDateKey can
            // rebuild both from the QWord.
            key.SetValue(name, value.ToBinary(), Microsoft.Win32.RegistryValueKind.QWord);

            key.Close();

            return true;
        }

        
        public DateTime GetDateKey(string name)
        {
            RegistryKey key;

            DateTime outValue = DateTime.MinValue;

            key = openSubKey();

            if (key == null)
            {
                return outValue;
            }

            object value = key.GetValue(name);

            key.Close();

            if (value == null)
            {
                return outValue;
            }

            // The unboxing cast requires the stored value to be a QWord; a value of another
            // registry type throws InvalidCastException.
            outValue = DateTime.FromBinary((long)value);

            return outValue;
        }
        
    }
}
