/*
 * Describes an installed product whose location and version come from configurable registry paths,
 * and whose update URLs come from an Updater.txt file of key=value lines merged with the process
 * command line. The constructor sets InstallPath, either from a Program Files subfolder when the
 * path setting starts with '@' or from a registry value. It then reads Version, directly or by
 * scanning registry subkeys when the version setting starts with '#'; Installed stays true only
 * when both a folder and a non-empty version were found. InitializeAutoUpdate later fills the URL
 * fields, launch command and icon and derives the current version. The three Get...URL overrides
 * pass those fields through AutoUpdateURLHelper.GetURL, so they return empty strings until it has
 * run.
 */
using Lleap.Common.Abstractions;

using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using UnifiedTools;

using UnifiedTools_CS;

namespace UnifiedTools
{
    public class UpdaterBasedInstallationProductInfo : InstallationProductInfo
    {
        /// <summary>
        /// Filled by InitializeAutoUpdate from Updater.txt and the command line. Each of the four
        /// URL fields then gets an rnd query parameter with a new GUID.
        /// </summary>
        string updateURL = "";
        string updateVersionURL = "";
        string fullUpdaterURL = "";
        string fullUpdaterVersionURL = "";
        string title = "";
        string regVersion = "";
        string regMain = "";
        string launch = "";

        /// <summary>
        /// InitializeAutoUpdate resets currentVersion and derives it again; sCurrentVersion keeps
        /// the raw registry text from before normalization.
        /// </summary>
        Version currentVersion = new Version("0.0.0.0");
        string sCurrentVersion = "";
        string icon = "";
        string infoURL = "";

        /// <summary>
        /// Folder relative to InstallPath that holds Updater.txt; when null, Updater.txt is read
        /// from InstallPath itself.
        /// </summary>
        private string AutoUpdaterSubPath;

        public UpdaterBasedInstallationProductInfo() : base()
        {
        }

        /// <summary>
        /// A null aSubInstallers becomes an empty list. The '@' and '#' prefixes on the path and
        /// version settings switch to the alternative lookups handled below.
        /// </summary>
        public UpdaterBasedInstallationProductInfo(string aName, string aMainRegPath, string aVersionRegPath, string aVersionRegValue, string aPathRegPath, string aPathRegValue, List<InstallationManager.InstallationEnum> aSubInstallers = null, string aPathToUpdaterFile = null, string aRelativePathToExecutable = null) : this()
        {
            if (aSubInstallers != null)
            {
                this.SubInstallers = aSubInstallers;
            }
            else
            {
                this.SubInstallers = new List<InstallationManager.InstallationEnum>();
            }

            AutoUpdaterSubPath = aPathToUpdaterFile;

            this.ProductName = aName;
            this.PathRegistryPath = aPathRegPath;
            this.VersionRegistryPath = aVersionRegPath;
            this.PathRegValue = aPathRegValue;
            this.VersionRegValue = aVersionRegValue;
            this.MainRegistryPath = aMainRegPath;
            this.MainExecutableRelativeInstallPath = aRelativePathToExecutable;


            try
            {
                if (PathRegistryPath != null)
                {
                    if (PathRegistryPath.StartsWith("@"))
                    {
                        // In the '@' form, the rest of the string is a folder under the 32-bit
                        // Program Files. If that folder does not exist, the native Program Files
                        // is used instead.
                        this.InstallPath = Path.Combine(ProgramFilesx86(), PathRegistryPath.Substring(1));
                        if (!Directory.Exists(this.InstallPath)) // fallback for 64bit but not found.
                        {
                            this.InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), PathRegistryPath.Substring(1));
                        }
                    }
                    else
                    {
                        // In the registry form, the value may be quoted or may name a file. Quotes
                        // are stripped, and a path that is not a directory is reduced to its
                        // parent, e.g. "C:\App\run.exe" becomes C:\App.
                        this.InstallPath = GetRegistryValue(PathRegistryPath, PathRegValue);
                        if (!string.IsNullOrEmpty(InstallPath) && this.InstallPath.StartsWith("\"") && this.InstallPath.EndsWith("\""))
                        {
                            this.InstallPath = this.InstallPath.Substring(1, this.InstallPath.Length - 2);
                        }
                        if (!string.IsNullOrEmpty(InstallPath) && !Directory.Exists(this.InstallPath))
                        {
                            this.InstallPath = Path.GetDirectoryName(InstallPath);
                        }
                    }
                }
            }
            catch (Exception) { }

            // At this point Installed only requires the folder to exist; it is computed again
            // below from the version.
            this.Installed = (InstallPath != null && InstallPath != "" && Directory.Exists(InstallPath));
            if (this.Installed)
            {
                if (File.Exists(InstallPath) && !Directory.Exists(InstallPath))
                {
                    this.InstallPath = Path.GetDirectoryName(InstallPath);
                }

                // Form #Name:Tool#HKEY_LOCAL_MACHINE\Software\Products: regValue becomes Name,
                // regKey becomes Tool, and loc becomes the key path without the hive, because
                // OpenSubKey is relative to LocalMachine. The first subkey whose Name value equals
                // Tool supplies Version from VersionRegValue. If the ':' or the second '#' is
                // missing, Substring throws, the outer catch runs and Version stays unset.
                if (VersionRegistryPath.StartsWith("#"))
                {
                    try
                    {
                        string loc = VersionRegistryPath.Substring(1);
                        string regValue = loc.Substring(0, loc.IndexOf(":"));
                        loc = loc.Substring(regValue.Length + 1);

                        string regKey = loc.Substring(0, loc.IndexOf(@"#"));
                        loc = loc.Substring(regKey.Length + 1);

                        if (loc.StartsWith(@"HKEY_LOCAL_MACHINE\"))
                        {
                            loc = loc.Substring(@"HKEY_LOCAL_MACHINE\".Length);
                        }

                        IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(loc, false);

                        foreach (string subKeyName in key.GetSubKeyNames())
                        {
                            IRegistryKey subKey = key.OpenSubKey(subKeyName, false);
                            try
                            {
                                object value = subKey.GetValue(regValue, null);
                                // The string cast throws for a non-string value; the inner catch
                                // skips that subkey and moves on to the next.
                                if (value != null && ((string)value).Equals(regKey))
                                {
                                    Version = (string)subKey.GetValue(VersionRegValue, null);
                                    break;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                }
                else
                {
                    Version = GetRegistryValue(VersionRegistryPath, VersionRegValue);
                }
                // A folder without a readable version counts as not installed.
                this.Installed = (Version != null && Version != "");
            }
        }

        private string PathRegistryPath { get; set; }

        private string PathRegValue { get; set; }

        private string VersionRegistryPath { get; set; }

        private string VersionRegValue { get; set; }

        /// <summary>
        /// In a 64-bit process, or in a 32-bit process under WOW64 (where PROCESSOR_ARCHITEW6432 is
        /// set), returns ProgramFiles(x86); otherwise returns the plain ProgramFiles.
        /// </summary>
        private static string ProgramFilesx86()
        {
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Returns false when Updater.txt is not found. Otherwise it parses the settings, fills in
        /// the registry paths and URLs, reads the installed version, and returns true.
        /// </summary>
        public override bool InitializeAutoUpdate(bool startInConfigure = false)
        {
            // Folder lookup order: InstallPath combined with AutoUpdaterSubPath, then InstallPath
            // alone, then AutoUpdaterSubPath alone when InstallPath is null, and finally the
            // current directory.
            string iniPath = AutoUpdaterSubPath == null || InstallPath == null ? InstallPath : Path.Combine(InstallPath, AutoUpdaterSubPath);

            // for logging..
            if (iniPath == null && AutoUpdaterSubPath != null)
            {
                iniPath = AutoUpdaterSubPath;
            }

            if (iniPath == null)
            {
                iniPath = Directory.GetCurrentDirectory();
            }

            if (iniPath != null && File.Exists(Path.Combine(iniPath, @"./Updater.txt")))
            {
                // Command-line arguments are added after the file's lines. Later matches overwrite
                // earlier ones, so a command-line value beats the file for the same key.
                string[] arguments = File.ReadAllLines(Path.Combine(iniPath, @"./Updater.txt"));

                string[] commandLine = Environment.GetCommandLineArgs();
                List<string> all = new List<string>();
                foreach (string arg in arguments)
                {
                    all.Add(arg);
                }
                foreach (string arg in commandLine)
                {
                    all.Add(arg);
                }

                // Key prefixes are matched case-insensitively and values are taken verbatim;
                // unrecognized lines are only traced.
                foreach (string arg in all)
                {
                    if (arg.StartsWith("versionUrl=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        updateVersionURL = arg.Substring("versionUrl=".Length);
                    }
                    else if (arg.StartsWith("downloadUrl=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        updateURL = arg.Substring("downloadUrl=".Length);
                    }
                    else if (arg.StartsWith("bigVersionUrl=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        fullUpdaterVersionURL = arg.Substring("bigVersionUrl=".Length);
                    }
                    else if (arg.StartsWith("bigDownloadUrl=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        fullUpdaterURL = arg.Substring("bigDownloadUrl=".Length);
                    }
                    else if (arg.StartsWith("title=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        title = arg.Substring("title=".Length);
                    }
                    else if (arg.StartsWith("regVersion=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        regVersion = arg.Substring("regVersion=".Length);
                    }
                    else if (arg.StartsWith("regMain=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        regMain = arg.Substring("regMain=".Length);
                    }
                    else if (arg.StartsWith("launch=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        launch = arg.Substring("launch=".Length);
                    }
                    else if (arg.StartsWith("icon=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        icon = arg.Substring("icon=".Length);
                    }
                    else if (arg.StartsWith("infoURL=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        infoURL = arg.Substring("infoURL=".Length);
                    }
                    Trace.WriteLine(string.Format("UnifiedTools_CS InitializeAutoUpdate arg: {0}", arg));
                }
                this.Icon = icon;

                if (startInConfigure)
                {
                    // Replaces the word minimized with configure in the launch command, e.g.
                    // app.exe /minimized becomes app.exe /configure.
                    launch = launch.Replace("minimized", "configure");
                }
                MainExecutable = launch;

                // Name and registry path set by the constructor take precedence; the file only
                // fills them when they are null.
                if (ProductName == null)
                {
                    ProductName = title;
                }

                // When only one of regVersion and regMain is given, it is used for both.
                if ((regVersion == "") && (regMain != ""))
                {
                    regVersion = regMain;
                }

                if ((regMain == "") && (regVersion != ""))
                {
                    regMain = regVersion;
                }

                if (MainRegistryPath == null)
                {
                    MainRegistryPath = regMain;
                }

                // Appends rnd=<new GUID> with ? or & as needed: a/v.txt becomes a/v.txt?rnd=...,
                // and a/v.txt?x=1 becomes a/v.txt?x=1&rnd=.... A URL that was never set becomes
                // just ?rnd=....
                if (!updateVersionURL.Contains("?"))
                {
                    updateVersionURL += "?";
                }

                updateVersionURL += (updateVersionURL.EndsWith("?") ? "" : "&") + "rnd=" + Guid.NewGuid().ToString();

                if (!updateURL.Contains("?"))
                {
                    updateURL += "?";
                }
                updateURL += (updateURL.EndsWith("?") ? "" : "&") + "rnd=" + Guid.NewGuid().ToString();

                if (!fullUpdaterVersionURL.Contains("?"))
                {
                    fullUpdaterVersionURL += "?";
                }
                fullUpdaterVersionURL += (fullUpdaterVersionURL.EndsWith("?") ? "" : "&") + "rnd=" + Guid.NewGuid().ToString();
                if (!fullUpdaterURL.Contains("?"))
                {
                    fullUpdaterURL += "?";
                }
                fullUpdaterURL += (fullUpdaterURL.EndsWith("?") ? "" : "&") + "rnd=" + Guid.NewGuid().ToString();

                IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(regMain, RegistryKeyPermissionCheck.ReadSubTree);
                // new Version() is 0.0, the marker for "nothing read" that the fallback check
                // below tests for.
                currentVersion = new Version();

                if (key != null)
                {
                    try
                    {
                        string sVersion = key.GetValue("Version", null).ToString();

                        sCurrentVersion = sVersion;

                        // Normalizes the registry text. A trailing dot gets a 0, everything from
                        // an underscore onward is dropped, and leading non-digits are skipped, so
                        // v1.2_rc3 becomes 1.2. A parse failure leaves the value at 0.0.
                        if (sVersion.Trim().EndsWith("."))
                            sVersion = sVersion.Trim() + "0" + "\r\n";

                        // Fix release candidate formatting.
                        if (sVersion.Contains("_"))
                        {
                            sVersion = sVersion.Substring(0, sVersion.IndexOf("_"));
                        }
                        int idx = sVersion.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });

                        currentVersion = new Version(sVersion.Substring(idx));
                    }
                    catch (Exception)
                    {
                    }
                }
                // Reads DisplayVersion under regVersion only when the Version value under regMain
                // gave nothing usable; success here also sets Installed to true.
                if (currentVersion == new Version())
                {
                    key = RegistryAccessor.LocalMachine.OpenSubKey(regVersion, RegistryKeyPermissionCheck.ReadSubTree);
                    try
                    {
                        string sVersion = key.GetValue("DisplayVersion", null).ToString();

                        sCurrentVersion = sVersion;
                        if (sVersion.Trim().EndsWith("."))
                            sVersion = sVersion.Trim() + "0" + "\r\n";

                        // Fix release candidate formatting.
                        if (sVersion.Contains("_"))
                        {
                            sVersion = sVersion.Substring(0, sVersion.IndexOf("_"));
                        }

                        int idx = sVersion.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });

                        currentVersion = new Version(sVersion.Substring(idx));


                        this.Installed = true;
                    }
                    catch (Exception)
                    {
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the full or incremental URL set by InitializeAutoUpdate and lets
        /// AutoUpdateURLHelper adjust it for the location.
        /// </summary>
        public override string GetUpdateDownloadURL(bool fullUpdate, AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null)
        {

            string strURL = null;
            if (fullUpdate)
            {
                strURL = fullUpdaterURL;
            }
            else
            {
                strURL = updateURL;
            }
            return AutoUpdateURLHelper.GetURL(strURL, location, customBetaLocation);

        }

        public override string GetUpdateVersionURL(bool fullUpdate, AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null)
        {

            string strURL = null;
            if (fullUpdate)
            {
                strURL = fullUpdaterVersionURL;
            }
            else
            {
                strURL = updateVersionURL;
            }
            return AutoUpdateURLHelper.GetURL(strURL, location, customBetaLocation);

        }

        public override string GetUpdateInformationURL(AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null)
        {
            return AutoUpdateURLHelper.GetURL(this.infoURL, location, customBetaLocation);
        }
    }
}
