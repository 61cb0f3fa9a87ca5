/*
 * Describes one installed product through plain properties set by subclasses and by
 * InstallationManager, virtual auto-update hooks whose base versions return false or null, and
 * registry helpers. The helpers take paths relative to MainRegistryPath, a full path that starts
 * with a hive name. Reads try a per-user copy under HKEY_CURRENT_USER first, then the machine key,
 * then its WOW6432Node view, and delete the machine value once a per-user copy is found under the
 * vendor folder. Writes and deletes go to the path as built, unless a caller asks for the per-user
 * hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using Lleap.Common.Abstractions;


namespace UnifiedTools {
    public class InstallationProductInfo {
        public static Action<String> StaticLogCallback;

        #region properties
        public string ProductName { get; set; }
        public bool Installed { get; set; }

        public string Version { get; set; }
        public string DistributionVersion { get; set; }

        public string InstallPath { get; set; }
        public string MainRegistryPath { get; set; }

        public string MainExecutable { get; set; }
        public string MainExecutableRelativeInstallPath { get; set; }

        public string Icon { get; set; }

        public List<InstallationManager.InstallationEnum> SubInstallers { get; set; }

        #endregion

        /// <summary>
        /// Version starts as "" rather than null; the other string properties stay null until set.
        /// </summary>
        public InstallationProductInfo() {
            this.Version = "";
        }

        #region abstract
        public virtual bool InitializeAutoUpdate(bool startInConfigure=false) {
            return false;
        }

        public virtual string GetUpdateDownloadURL(bool fullUpdate, UnifiedTools_CS.AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null) {
            return null;
        }

        public virtual string GetUpdateVersionURL(bool fullUpdate, UnifiedTools_CS.AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null) {
            return null;
        }

        public virtual string GetUpdateInformationURL(UnifiedTools_CS.AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null) {
            return null;
        }

        /// <summary>
        /// The out parameters must be assigned on every path; the base version reports success true
        /// with no error and still returns false.
        /// </summary>
        public virtual bool InstallDownloadedFile(String targetFile, out bool success, out string error) {
            success = true;
            error = null;

            return false;
        }

        public virtual bool IsDownloadSeparate() {
            return true;
        }
        #endregion

        #region help functions

        /// <summary>
        /// The relative key is appended to MainRegistryPath. A machine path is deleted from both
        /// hives under the same relative path, since reads also check the HKEY_CURRENT_USER copy.
        /// DeleteSubKey with false ignores a missing key but throws InvalidOperationException if
        /// the key still has subkeys. With a null MainRegistryPath neither hive name is found and
        /// nothing is deleted.
        /// </summary>
        public void RemoveProductRegistryKey(string key) {
            key = this.MainRegistryPath + "\\" + key;

            if (key.Contains(@"HKEY_LOCAL_MACHINE\")) {
                RegistryAccessor.LocalMachine.DeleteSubKey(key.Substring(@"HKEY_LOCAL_MACHINE\".Length), false);
                RegistryAccessor.CurrentUser.DeleteSubKey(key.Substring(@"HKEY_LOCAL_MACHINE\".Length), false);
            }
            if (key.Contains(@"HKEY_CURRENT_USER\")) {
                RegistryAccessor.CurrentUser.DeleteSubKey(key.Substring(@"HKEY_CURRENT_USER\".Length), false);
            }
        }

        /// <summary>
        /// Only the machine-wide value is removed; a per-user copy stays, and GetRegistryValue goes
        /// on returning it. Paths in HKEY_CURRENT_USER are left alone.
        /// </summary>
        public void RemoveProductRegistryEntry(string key, string value) {
            key = this.MainRegistryPath + "\\" + key;

            if (key.Contains(@"HKEY_LOCAL_MACHINE\")) {
                // Opens writable and throws when the key does not exist.
                using (var writable = RegistryAccessor.LocalMachine.OpenSubKey(key.Substring(@"HKEY_LOCAL_MACHINE\".Length), true)) {
                    writable.DeleteValue(value, false);
                }
            }
        }

        public void SetProductRegistryEntry(string key, string value, string content) {
            SetProductRegistryEntry(key, value, content, false);
        }

        /// <summary>
        /// With currentUserOnly the write goes to the HKEY_CURRENT_USER copy, which
        /// GetRegistryValue reads first: HKEY_LOCAL_MACHINE\Software\X\Patches becomes
        /// HKEY_CURRENT_USER\Software\X\Patches. Otherwise the full path is used as built.
        /// </summary>
        public void SetProductRegistryEntry(string key, string value, string content, bool currentUserOnly) {
            key = this.MainRegistryPath + "\\" + key;

            if (currentUserOnly && key.Contains("HKEY_LOCAL_MACHINE"))
                key = key.Replace("HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER");

            RegistryAccessor.SetValue(key, value, content);
        }

        /// <summary>
        /// value may carry a relative subkey path, such as Sub\Name, which GetRegistryValue splits
        /// off.
        /// </summary>
        public string GetProductRegistryEntry(string value) {
            return GetRegistryValue(this.MainRegistryPath, value);
        }

        public string GetProductRegistryEntry(string key, string value) {
            return GetRegistryValue(this.MainRegistryPath + "\\" + key, value);
        }

        public string[] GetProductRegistrySubKeys(string key) {
            return GetRegistrySubKeys(this.MainRegistryPath, key);
        }

        public string[] GetProductRegistrySubKeys() {
            return GetRegistrySubKeys(this.MainRegistryPath, null);
        }

        #endregion

        #region helper

        /// <summary>
        /// Opens only the hive named at the start of the path, with no per-user or WOW6432Node
        /// fallback. A null path, another hive, a missing key or any exception all give an empty
        /// array, never null.
        /// </summary>
        protected string[] GetRegistrySubKeys(string key, string value) {
            if (key == null)
                return new string[0];

            try {
                if (value != null)
                    key = key + "\\" + value;

                if (key.StartsWith("HKEY_LOCAL_MACHINE")) {
                    var subKey = RegistryAccessor.LocalMachine.OpenSubKey(key.Substring(@"HKEY_LOCAL_MACHINE\".Length), false);

                    if (subKey != null)
                        using (subKey)
                            return subKey.GetSubKeyNames();
                }

                if (key.StartsWith("HKEY_CURRENT_USER")) {
                    var subKey = RegistryAccessor.CurrentUser.OpenSubKey(key.Substring(@"HKEY_CURRENT_USER\".Length), false);

                    if (subKey != null)
                        using (subKey)
                            return subKey.GetSubKeyNames();
                }

                return new string[0];
            } catch {
                return new string[0];
            }
        }

        /// <summary>
        /// Only the one-argument GetProductRegistryEntry can pass a null key here, when
        /// MainRegistryPath is null, and it then gets "" instead of null.
        /// </summary>
        protected string GetRegistryValue(string key, string value) {
            if (key == null)
                return "";

            string returnvalue = null;

            // Moves any folder part of value onto the key: Patches\2.1\Name becomes
            // key\Patches\2.1 with value Name. A plain name has no folder part and is used
            // unchanged.
            var path = Path.GetDirectoryName(value);

            if (!string.IsNullOrEmpty(path)) {
                key = Path.Combine(key, path);
                value = Path.GetFileName(value);
            }

            if (key != null && key.Contains("HKEY_LOCAL_MACHINE")) {
                // Reads the per-user copy first by swapping the hive name. The as string cast
                // turns a non-string value, such as a DWORD, into null, so such values count as
                // missing here and below.
                returnvalue = RegistryAccessor.GetValue(key.Replace("HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER"), value, null) as string;
            }

            if (returnvalue != null) {


                #region Cleanup HKEY_LOCAL_MACHINE
                // Once a per-user value is found, the machine-wide value of the same name under
                // Zalrevel Medical is deleted so it cannot be read later. Failures, such as
                // missing write access, are ignored and the per-user value is still returned.
                try {
                    // Only keys under HKEY_LOCAL_MACHINE that contain the vendor folder name
                    // qualify, so paths under TELBETRA_REG_BASE_KEY and the Uninstall paths keep
                    // their machine values.
                    if (key.Contains("Zalrevel Medical") &&
                        key.StartsWith("HKEY_LOCAL_MACHINE") &&
                        RegistryAccessor.GetValue(key, value, null) != null) {
                        try {
                            // Stripping the hive prefix gives the path relative to LocalMachine. A
                            // missing key or denied write access ends in an exception that the
                            // inner catch absorbs.
                            string subKey = key.Replace("HKEY_LOCAL_MACHINE\\", "");
                            using (var writable = RegistryAccessor.LocalMachine.OpenSubKey(subKey, true)) {
                                writable.DeleteValue(value, false);
                            }
                        } catch (Exception) {
                        }
                    }
                } catch (Exception) {
                }
                #endregion

            }

            // With no per-user copy, lookups go to the path as given, then, for paths under
            // HKEY_LOCAL_MACHINE\Software, to the 32-bit view: HKEY_LOCAL_MACHINE\Software\X
            // becomes HKEY_LOCAL_MACHINE\Software\WOW6432Node\X. The match on Software is
            // case-sensitive, and if every lookup fails the result is null.
            if (returnvalue == null) {
                returnvalue = RegistryAccessor.GetValue(key, value, null) as string;

                if (returnvalue == null && key.Contains(@"HKEY_LOCAL_MACHINE\Software")) {
                    returnvalue = RegistryAccessor.GetValue(key.Replace(@"HKEY_LOCAL_MACHINE\Software", @"HKEY_LOCAL_MACHINE\Software\WOW6432Node"), value, null) as string;
                }
            }

            return returnvalue;
        }

        #endregion
    }
}
