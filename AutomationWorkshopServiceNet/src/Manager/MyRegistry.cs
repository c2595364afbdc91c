/*
 * Reads, writes and deletes the product's settings in the Windows registry, under one base key
 * path in either CurrentUser or LocalMachine. For each value type, short public overloads default
 * to the "Settings" subkey and CurrentUser, the "Global" overloads use LocalMachine, and all of
 * them funnel into a private four-argument method that appends the subkey to the base path. Reads
 * catch every exception and return the caller's default, while writes and the checked deletes let
 * registry exceptions reach the caller. Strings are stored as REG_SZ, bools and ints as DWORD,
 * byte arrays as binary, and longs as decimal strings. ReadValue, the IgnoringErrors readers and
 * DeleteRegistryKeyGlobal_LocalRegistry take paths relative to the hive root instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Globalization;

namespace Manager
{
    static class MyRegistry
    {
        /// <summary>
        /// Callers such as AnalyticsSession set this flag and restore its previous value
        /// afterwards.
        /// </summary>
        public static bool temporarilyDisableErrors = false;

        /// <summary>
        /// CreateSubKey opens the key for writing or creates it with any missing parents, so a
        /// first write sets up the path. An empty subKey_p writes to the base key itself.
        /// Exceptions, for example from missing rights under LocalMachine, are not caught here.
        /// </summary>
        static void WriteOption_LocalRegistry(string name, string value, string subKey_p, bool currentUser)
        {
            string keyPath = @"Software\bririlix software\Automation Workshop";
            if (subKey_p.Length > 0)
                keyPath += @"\" + subKey_p;

            RegistryKey rkOutput;
            if (currentUser)
                rkOutput = Registry.CurrentUser.CreateSubKey(keyPath);
            else
                rkOutput = Registry.LocalMachine.CreateSubKey(keyPath);
            // Disposing the key releases its handle once the value is set.
            using (rkOutput)
            {
                rkOutput.SetValue(name, value, RegistryValueKind.String);
            }
        }

        static void WriteOption(string name, string value, string subKey_p, bool currentUser)
        {
            WriteOption_LocalRegistry(name, value, subKey_p, currentUser);
        }

        /// <summary>
        /// The three-argument string form defaults to CurrentUser.
        /// </summary>
        static void WriteOption(string name, string value, string subKey_p)
        {
            WriteOption(name, value, subKey_p, true);
        }

        public static void WriteOption(string name, string value)
        {
            WriteOption(name, value, "Settings");
        }
        /// <summary>
        /// Global means LocalMachine, in the same "Settings" subkey.
        /// </summary>
        public static void WriteOptionGlobal(string name, string value)
        {
            WriteOption(name, value, "Settings", false);
        }
        /// <summary>
        /// regFolder is relative to the base key; an empty string targets the base key itself.
        /// </summary>
        public static void WriteOptionGlobal(string name, string value, string regFolder)
        {
            WriteOption(name, value, regFolder, false);
        }

        /// <summary>
        /// Unlike ReadOption, subKey is a full path under the hive and gets no base-path prefix. A
        /// missing key or value yields defaultValue. A non-string value, such as a DWORD, fails the
        /// cast, and the catch also returns defaultValue.
        /// </summary>
        public static string ReadValue(string name, string defaultValue, string subKey, bool currentUser)
        {
            try
            {
                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(subKey);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(subKey);
                if (rkOutput == null)
                    return defaultValue;
                using (rkOutput)
                {
                    return (string)rkOutput.GetValue(name, defaultValue);
                }
            }
            catch (Exception ex) { ex.GetType(); }
            return defaultValue;
        }
        /// <summary>
        /// The GUID text is a sentinel default that separates "value absent" from a stored empty
        /// string. A missing value gives "" with wasSuccess false, while a stored "" gives "" with
        /// wasSuccess true. A stored value equal to the sentinel text also reads as absent. A
        /// non-string value throws on the cast and ends up as "" with wasSuccess false.
        /// </summary>
        public static string ReadValueStringIgnoringErrors(string name, out bool wasSuccess, string subKey, bool currentUser)
        {
            wasSuccess = false;
            try
            {
                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(subKey);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(subKey);
                if (rkOutput == null)
                    return "";
                using (rkOutput)
                {
                    string v = (string)rkOutput.GetValue(name, "{15ACAF01-4910-4552-8B08-91DA637C62CF}");
                    if (v == "{15ACAF01-4910-4552-8B08-91DA637C62CF}")
                        return "";
                    wasSuccess = true;
                    return v;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// GetValue returns null for a missing value, and unboxing null to Int32 throws, so absence
        /// ends in the catch as 0 with wasSuccess false. The uint cast reinterprets the bits, so a
        /// stored -1 reads as 4294967295.
        /// </summary>
        public static uint ReadValueDwordIgnoringErrors(string name, out bool wasSuccess, string subKey, bool currentUser)
        {
            wasSuccess = false;
            try
            {
                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(subKey);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(subKey);
                if (rkOutput == null)
                    return 0;
                using (rkOutput)
                {
                    Int32 v = (Int32)rkOutput.GetValue(name);
                    wasSuccess = true;
                    return (uint)v;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Core string reader: the path is built like the writer's, but OpenSubKey opens read-only
        /// and never creates the key.
        /// </summary>
        static string ReadOption(string name, string defaultValue, string subKey_p, bool currentUser)
        {
            try
            {
                string keyPath = @"Software\bririlix software\Automation Workshop";
                if (subKey_p.Length > 0)
                    keyPath += @"\" + subKey_p;

                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(keyPath);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(keyPath);
                if (rkOutput == null)
                    return defaultValue;
                using (rkOutput)
                {
                    // A value of another registry type fails the string cast, and the catch
                    // returns defaultValue.
                    return (string)rkOutput.GetValue(name, defaultValue);
                }
            }
            catch (Exception ex) { ex.GetType(); }
            return defaultValue;
        }
        public static string ReadOption(string name, string defaultValue, string subKey_p)
        {
            return ReadOption(name, defaultValue, subKey_p, true);
        }
        public static string ReadOption(string name, string defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings");
        }
        /// <summary>
        /// Reads from LocalMachine "Settings", where the Global writers store values.
        /// </summary>
        public static string ReadOptionGlobal(string name, string defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings", false);
        }
        public static string ReadOptionGlobal(string name, string defaultValue, string subkey)
        {
            return ReadOption(name, defaultValue, subkey, false);
        }







        static void WriteOption(string name, bool value, string subKey_p, bool currentUser)
        {
            WriteOption_LocalRegistry(name, value, subKey_p, currentUser);
        }

        static void WriteOption_LocalRegistry(string name, bool value, string subKey_p, bool currentUser)
        {
            string keyPath = @"Software\bririlix software\Automation Workshop";
            if (subKey_p.Length > 0)
                keyPath += @"\" + subKey_p;

            RegistryKey rkOutput;
            if (currentUser)
                rkOutput = Registry.CurrentUser.CreateSubKey(keyPath);
            else
                rkOutput = Registry.LocalMachine.CreateSubKey(keyPath);
            using (rkOutput)
            {
                // Stored as DWORD 1 for true and 0 for false.
                rkOutput.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        public static void WriteOption(string name, bool value, string subKey_p)
        {
            WriteOption(name, value, subKey_p, true);
        }
        public static void WriteOption(string name, bool value)
        {
            WriteOption(name, value, "Settings");
        }
        public static void WriteOptionGlobal(string name, bool value)
        {
            WriteOption(name, value, "Settings", false);
        }
        public static void WriteOptionGlobal(string name, bool value, string regFolder)
        {
            WriteOption(name, value, regFolder, false);
        }

        /// <summary>
        /// Reads the value as int and treats any non-zero as true, so a stored 2 reads true. A
        /// REG_SZ "1" fails the int cast and yields defaultValue.
        /// </summary>
        static bool ReadOption(string name, bool defaultValue, string subKey_p, bool currentUser)
        {
            try
            {
                string keyPath = @"Software\bririlix software\Automation Workshop";
                if (subKey_p.Length > 0)
                    keyPath += @"\" + subKey_p;

                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(keyPath);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(keyPath);
                if (rkOutput == null)
                    return defaultValue;
                using (rkOutput)
                {
                    // The default is boxed as 1 or 0 so that a missing value passes through the
                    // same int cast.
                    return ((int)rkOutput.GetValue(name, defaultValue ? 1 : 0) != 0);
                }
            }
            catch (Exception ex) { ex.GetType(); }
            return defaultValue;
        }
        public static bool ReadOption(string name, bool defaultValue, string subKey_p)
        {
            return ReadOption(name, defaultValue, subKey_p, true);
        }
        public static bool ReadOption(string name, bool defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings");
        }
        public static bool ReadOptionGlobal(string name, bool defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings", false);
        }
        public static bool ReadOptionGlobal(string name, bool defaultValue, string regFolder)
        {
            return ReadOption(name, defaultValue, regFolder, false);
        }

        static void WriteOption(string name, int value, string subKey_p, bool currentUser)
        {
            WriteOption_LocalRegistry(name, value, subKey_p, currentUser);
        }

        static void WriteOption_LocalRegistry(string name, int value, string subKey_p, bool currentUser)
        {
            string keyPath = @"Software\bririlix software\Automation Workshop";
            if (subKey_p.Length > 0)
                keyPath += @"\" + subKey_p;

            RegistryKey rkOutput;
            if (currentUser)
                rkOutput = Registry.CurrentUser.CreateSubKey(keyPath);
            else
                rkOutput = Registry.LocalMachine.CreateSubKey(keyPath);
            using (rkOutput)
            {
                // A negative int is kept as its two's-complement DWORD bit pattern.
                rkOutput.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        static void DeleteOption(string name, string subKey_p, bool currentUser)
        {
            DeleteOption_LocalRegistry(name, subKey_p, currentUser);
        }
        /// <summary>
        /// Same as DeleteOption but catches and drops any exception.
        /// </summary>
        static void DeleteOptionNoError(string name, string subKey_p, bool currentUser)
        {
            try
            {
                DeleteOption_LocalRegistry(name, subKey_p, currentUser);
            }
            catch (Exception ex) { ex.GetType(); }
        }
        /// <summary>
        /// Opens the key with CreateSubKey, so deleting from a missing key creates that key, left
        /// empty. The false argument makes DeleteValue silent when the value is absent.
        /// </summary>
        static void DeleteOption_LocalRegistry(string name, string subKey_p, bool currentUser)
        {
            string keyPath = @"Software\bririlix software\Automation Workshop";
            if (subKey_p.Length > 0)
                keyPath += @"\" + subKey_p;

            RegistryKey rkOutput;
            if (currentUser)
                rkOutput = Registry.CurrentUser.CreateSubKey(keyPath);
            else
                rkOutput = Registry.LocalMachine.CreateSubKey(keyPath);
            using (rkOutput)
            {
                rkOutput.DeleteValue(name, false);
            }
        }

        public static void WriteOption(string name, int value, string subKey_p)
        {
            WriteOption(name, value, subKey_p, true);
        }
        public static void WriteOption(string name, int value)
        {
            WriteOption(name, value, "Settings");
        }
        public static void WriteOptionGlobal(string name, int value)
        {
            WriteOption(name, value, "Settings", false);
        }
        public static void WriteOptionGlobal(string name, int value, string regFolder)
        {
            WriteOption(name, value, regFolder, false);
        }
        /// <summary>
        /// Deletes from LocalMachine below regFolder; registry exceptions reach the caller.
        /// </summary>
        public static void DeleteOptionGlobal(string name, string regFolder)
        {
            DeleteOption(name, regFolder, false);
        }
        public static void DeleteOptionGlobalNoError(string name, string regFolder)
        {
            DeleteOptionNoError(name, regFolder, false);
        }

        /// <summary>
        /// A string or QWORD value fails the unboxing cast to int, and the catch returns
        /// defaultValue.
        /// </summary>
        static int ReadOption(string name, int defaultValue, string subKey_p, bool currentUser)
        {
            try
            {
                string keyPath = @"Software\bririlix software\Automation Workshop";
                if (subKey_p.Length > 0)
                    keyPath += @"\" + subKey_p;

                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(keyPath);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(keyPath);
                if (rkOutput == null)
                    return defaultValue;
                using (rkOutput)
                {
                    return (int)rkOutput.GetValue(name, defaultValue);
                }
            }
            catch (Exception ex) { ex.GetType(); }
            return defaultValue;
        }
        public static int ReadOption(string name, int defaultValue, string subKey_p)
        {
            return ReadOption(name, defaultValue, subKey_p, true);
        }
        public static int ReadOption(string name, int defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings");
        }
        public static int ReadOptionGlobal(string name, int defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings", false);
        }
        public static int ReadOptionGlobal(string name, int defaultValue, string regFolder)
        {
            return ReadOption(name, defaultValue, regFolder, false);
        }

        /// <summary>
        /// Works only on CurrentUser "Settings" and opens the key writable without creating it.
        /// DeleteValue without the flag throws when the value is missing, and that, like every
        /// other error, is caught and dropped.
        /// </summary>
        public static void DeleteOption(string name)
        {
            try
            {
                string keyPath = @"Software\bririlix software\Automation Workshop";
                keyPath += @"\Settings";

                RegistryKey rkOutput;

                rkOutput = Registry.CurrentUser.OpenSubKey(keyPath, true);

                if (rkOutput == null)
                    return;
                using (rkOutput)
                {
                    rkOutput.DeleteValue(name);
                }
            }
            catch (Exception ex) { ex.GetType(); }
        }





        static void WriteOption(string name, byte[] value, string subKey_p, bool currentUser)
        {
            WriteOption_LocalRegistry(name, value, subKey_p, currentUser);
        }

        static void WriteOption_LocalRegistry(string name, byte[] value, string subKey_p, bool currentUser)
        {
            string keyPath = @"Software\bririlix software\Automation Workshop";
            if (subKey_p.Length > 0)
                keyPath += @"\" + subKey_p;

            RegistryKey rkOutput;
            if (currentUser)
                rkOutput = Registry.CurrentUser.CreateSubKey(keyPath);
            else
                rkOutput = Registry.LocalMachine.CreateSubKey(keyPath);
            using (rkOutput)
            {
                // Stored as REG_BINARY; the array is passed to SetValue as given.
                rkOutput.SetValue(name, value, RegistryValueKind.Binary);
            }
        }

        public static void WriteOption(string name, byte[] value, string subKey_p)
        {
            WriteOption(name, value, subKey_p, true);
        }

        public static void WriteOption(string name, byte[] value)
        {
            WriteOption(name, value, "Settings");
        }
        public static void WriteOptionGlobal(string name, byte[] value)
        {
            WriteOption(name, value, "Settings", false);
        }
        public static void WriteOptionGlobal(string name, byte[] value, string regFolder)
        {
            WriteOption(name, value, regFolder, false);
        }
        /// <summary>
        /// Writes binary values to LocalMachine "Settings\Admin".
        /// </summary>
        public static void WriteOptionGlobalAdmin(string name, byte[] value)
        {
            WriteOption(name, value, @"Settings\Admin", false);
        }

        static byte[] ReadOption(string name, byte[] defaultValue, string subKey_p, bool currentUser)
        {
            try
            {
                string keyPath = @"Software\bririlix software\Automation Workshop";
                if (subKey_p.Length > 0)
                    keyPath += @"\" + subKey_p;

                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(keyPath);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(keyPath);
                if (rkOutput == null)
                    return defaultValue;
                using (rkOutput)
                {
                    rkOutput.GetValue(name, defaultValue);
                    // A non-binary value fails the byte[] cast and yields defaultValue through the
                    // catch.
                    return (byte[])rkOutput.GetValue(name, defaultValue);
                }
            }
            catch (Exception ex) { ex.GetType(); }
            return defaultValue;
        }
        public static byte[] ReadOption(string name, byte[] defaultValue, string subKey_p)
        {
            return ReadOption(name, defaultValue, subKey_p, true);
        }
        public static byte[] ReadOption(string name, byte[] defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings");
        }
        public static byte[] ReadOptionGlobal(string name, byte[] defaultValue)
        {
            return ReadOption(name, defaultValue, "Settings", false);
        }
        public static byte[] ReadOptionGlobal(string name, byte[] defaultValue, string regFolder)
        {
            return ReadOption(name, defaultValue, regFolder, false);
        }

        #region ReadOption/WriteOption - long
        /// <summary>
        /// Stored as an invariant-culture decimal string in CurrentUser "Settings", so -5 is saved
        /// as "-5".
        /// </summary>
        public static void WriteOptionLong(string name, long value)
        {
            string s = value.ToString(CultureInfo.InvariantCulture);

            MyRegistry.WriteOption(name, s);
        }

        /// <summary>
        /// The default is passed through as text and the result is parsed with the invariant
        /// culture. Text that is not an integer or is out of Int64 range, such as "abc", leaves
        /// result at defaultValue, while "12" gives 12.
        /// </summary>
        public static long ReadOptionLong(string name, long defaultValue)
        {
            string s = MyRegistry.ReadOption(name, defaultValue.ToString());

            long result = defaultValue;
            try
            {
                result = Convert.ToInt64(s, CultureInfo.InvariantCulture);
            }
            catch { }

            return result;
        }
        #endregion 

        #region ReadOption/WriteOption - long, Global
        /// <summary>
        /// Same as WriteOptionLong, but in LocalMachine "Settings".
        /// </summary>
        public static void WriteOptionGlobalLong(string name, long value)
        {
            string s = value.ToString(CultureInfo.InvariantCulture);

            MyRegistry.WriteOptionGlobal(name, s);
        }

        /// <summary>
        /// Same parsing and fallback as ReadOptionLong, reading from LocalMachine "Settings".
        /// </summary>
        public static long ReadOptionGlobalLong(string name, long defaultValue)
        {
            string s = MyRegistry.ReadOptionGlobal(name, defaultValue.ToString());

            long result = defaultValue;
            try
            {
                result = Convert.ToInt64(s, CultureInfo.InvariantCulture);
            }
            catch { }

            return result;
        }
        #endregion

        #region List name-value pairs and sub-keys
        public static string[] ListValueNamesGlobal(string subKeyName)
        {
            return ListValueNames(subKeyName, false);
        }

        /// <summary>
        /// Returns the value names under the base path plus subKey_p. A missing key or any error
        /// gives an empty array.
        /// </summary>
        static string[] ListValueNames(string subKey_p, bool currentUser)
        {
            try
            {
                string keyPath = @"Software\bririlix software\Automation Workshop";
                if (subKey_p.Length > 0)
                    keyPath += @"\" + subKey_p;

                RegistryKey rkOutput;
                if (currentUser)
                    rkOutput = Registry.CurrentUser.OpenSubKey(keyPath);
                else
                    rkOutput = Registry.LocalMachine.OpenSubKey(keyPath);
                if (rkOutput == null)
                    return new string[] { };
                using (rkOutput)
                {
                    return rkOutput.GetValueNames();
                }
            }
            catch (Exception ex) { ex.GetType(); }
            return new string[] { };
        }

        /// <summary>
        /// Looks only under LocalMachine. An empty registryPath lists the subkeys of the base key
        /// itself, and a missing key or any error gives an empty list.
        /// </summary>
        public static List<string> ListKeyNamesGlobal(string registryPath)
        {
            List<string> list = new List<string>();
            // note: registryPath can be empty string ""

            string keyPath = @"Software\bririlix software\Automation Workshop";
            if (registryPath.Length > 0)
                keyPath += @"\" + registryPath;
            registryPath = keyPath;

            try
            {
                using (RegistryKey rkOutput = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (rkOutput != null)
                        list.AddRange(rkOutput.GetSubKeyNames());
                }
            }
            catch (Exception ex) { ex.GetType(); }
            return list;
        }


        /// <summary>
        /// An empty path is refused with false, so the base key itself cannot be deleted through
        /// this method.
        /// </summary>
        public static bool DeleteRegistryKeyGlobal(string registryPath)
        {
            string keyPath = @"Software\bririlix software\Automation Workshop";
            if (registryPath.Length > 0)
                keyPath += @"\" + registryPath;
            else // don't allow deleting the whole product key
                return false;
            registryPath = keyPath;

            return DeleteRegistryKeyGlobal_LocalRegistry(registryPath);
        }

        /// <summary>
        /// registryPath is taken relative to the LocalMachine root with no base prefix. A missing
        /// key returns true early. DeleteSubKeyTree with false does not throw for an absent key,
        /// and other exceptions, such as access denied, reach the caller. The method only ever
        /// returns true; failures surface as exceptions.
        /// </summary>
        public static bool DeleteRegistryKeyGlobal_LocalRegistry(string registryPath)
        {
            using (RegistryKey rkOutput = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (rkOutput == null) // key not found
                    return true;
            }

            Registry.LocalMachine.DeleteSubKeyTree(registryPath, false);
            return true;
        }
        #endregion
    }
}
