/*
 * Finds an external command-line tool through a per-user registry value, then runs it with flags
 * to detect the installation, read its version, update itself and upgrade the product. The
 * constructor reads the tool path, first through a 64-bit registry view and then through
 * RegistryAccessor, and sets Installed, Version, InstallPath and MainExecutable from it. Every
 * process start in the class goes through ExecuteTool, which returns null when the tool is
 * unknown, the host command line matches certain markers, or the tool exits non-zero, and callers
 * treat null as failure. InitializeAutoUpdate fills the cached value that GetUpdateInformationURL
 * returns, so that method gives null until it has run.
 */
using Lleap.Common.Abstractions;

using Microsoft.Win32;

using System;
using System.Diagnostics;
using System.IO;

using UnifiedTools;

using UnifiedTools_CS;

namespace UnifiedTools
{
    public class SonoSimInstallationProductInfo : InstallationProductInfo
    {
        #region Application installation related

        /// <summary>
        /// Registry path including its hive prefix; the constructor strips the prefix when it opens
        /// the key directly, while RegistryAccessor.GetValue receives the whole string.
        /// </summary>
        private const string _toolRegistry = @"HKEY_CURRENT_USER\Software\SonoSim\SonoSimController";
        private const string _productName = "SonoSim";

        /// <summary>
        /// Full path of the tool executable, read from the registry value named location; null or
        /// empty means not installed. InitializeAutoUpdate reads it again after a self-update.
        /// </summary>
        private string _tool;
        /// <summary>
        /// Guards reads of _tool when command strings are built, and the logging and command-line
        /// checks in ExecuteTool; the process itself runs outside the lock.
        /// </summary>
        private object _toolLock = new object();

        public SonoSimInstallationProductInfo() : base()
        {
            try
            {
                this.ProductName = _productName;
                this.Icon = null;
                this.MainRegistryPath = _toolRegistry;

                try
                {
                    //use old registrykey method to see if we are maybe targeting a 32-bit insteda of a 64 bit registry

                    IRegistryKey regKey = RegistryAccessor.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    // OpenSubKey takes a path relative to the hive, so the prefix is removed. The
                    // null check covers a missing key, and the empty catch lets the fallback below
                    // still run.
                    regKey = regKey.OpenSubKey(_toolRegistry.Replace(@"HKEY_CURRENT_USER\", ""), false);

                    if (regKey != null)
                    {
                        _tool = regKey.GetValue("location", null) as string;
                        regKey.Dispose();
                    }
                }
                catch (Exception)
                {
                }


                // Falls back to the default accessor when the 64-bit view produced nothing.
                if (string.IsNullOrEmpty(_tool))
                {
                    _tool = RegistryAccessor.GetValue(_toolRegistry, "location", null) as string;
                }

                // Installed depends only on a non-empty path; the constructor never checks that
                // the file exists.
                this.Installed = !String.IsNullOrEmpty(_tool);
                if (this.Installed && _tool != null)
                {
                    // Version comes from the tool's standard output. It stays null when the run is
                    // suppressed, fails or exits non-zero, so an installed product can have a null
                    // Version.
                    this.Version = ExecuteTool("--current-version");
                    if (this.Version != null)
                    {
                        this.Version = this.Version.Trim();
                    }
                    // The folder holding the executable, which later serves as the working
                    // directory for every tool run.
                    this.InstallPath = Path.GetDirectoryName(_tool);
                    this.MainExecutable = _tool;
                }
            }
            catch
            {
                // Any exception while probing marks the product as not installed, even if _tool
                // was already set.
                Installed = false;
            }
        }


        /// <summary>
        /// With no arguments, returns the bare path, which may be null. With arguments, returns the
        /// quoted path followed by them, e.g. "C:\T\tool.exe" --x, or null when no tool is known.
        /// </summary>
        public string GetToolString(string arguments = null)
        {
            if (arguments == null)
            {
                return _tool;
            }


            if (_tool != null)
            {
                lock (_toolLock)
                {
                    return "\"" + _tool + "\" " + arguments;
                }
            }
            else
            {
                return _tool;
            }
        }

        /// <summary>
        /// Normally runs the tool through cmd /C with a hidden window and captured output. With
        /// elevate, runs it directly through the shell with the runas verb and a visible window;
        /// output cannot be captured then, so a successful elevated run returns an empty string.
        /// Returns null when the tool path is unknown, when the host command line carries one of
        /// the checked markers, or when the exit code is non-zero.
        /// </summary>
        protected string ExecuteTool(string arguments, bool elevate = false)
        {
            if (_tool == null)
            {
                return null;
            }

            //Special note : We have trouble getting this running during network install because of the applications we are trying to call.. 
            if ((Environment.CommandLine.Contains("NetworkRunner")) || (Environment.CommandLine.Contains("NetworkSelector")))
            {
                return null;
            }

            try
            {
                lock (_toolLock)
                {
                    if (InstallationProductInfo.StaticLogCallback != null) { InstallationProductInfo.StaticLogCallback("ExecuteTool " + arguments); }
                    if (Environment.CommandLine != null && Environment.CommandLine.Contains("/showproductinstall"))
                    {
                        if (InstallationProductInfo.StaticLogCallback != null) { InstallationProductInfo.StaticLogCallback("Don't call sonosim during MDT"); }
                        return null;
                    }
                }
            }
            catch (Exception)
            {
            }

            // From a 32-bit process on 64-bit Windows, sysnative maps to the 64-bit system folder,
            // so the 64-bit cmd.exe is started.
            ProcessStartInfo psi = new ProcessStartInfo(Environment.ExpandEnvironmentVariables("%windir%") + "\\sysnative\\cmd.exe");
            // The tool path is quoted so it can contain spaces; the arguments are appended
            // verbatim.
            psi.Arguments = "/C \"" + _tool + "\" " + arguments;
            psi.WorkingDirectory = this.InstallPath;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;

            // The runas verb needs UseShellExecute set to true, and output redirection works only
            // without shell execute, so the settings above are reversed here.
            if (elevate)
            {
                psi.FileName = _tool;
                psi.Arguments = arguments;
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                psi.RedirectStandardOutput = false;
                psi.CreateNoWindow = false;
                psi.WindowStyle = ProcessWindowStyle.Normal;
            }

            string output = "";

            using (Process p = Process.Start(psi))
            {
                if (elevate)
                {
                    p.WaitForExit();
                }
                else
                {
                    // Lines are joined with no separator, so output lines "1.2" and "3" come back
                    // as "1.23".
                    while (!p.StandardOutput.EndOfStream)
                    {
                        output += p.StandardOutput.ReadLine();
                    }
                }

                // The exit code can only be read after the process has exited, so this wait is
                // needed on both paths.
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    return null;
                }
                return output;
            }
        }

        /// <summary>
        /// Asks the tool to update itself and retries elevated when the normal run returns null. It
        /// then reads the tool path from the registry again and caches the release-notes URL.
        /// Returns false only when the tool file does not exist, and File.Exists also gives false
        /// for a null path.
        /// </summary>
        public override bool InitializeAutoUpdate(bool startInConfigure = false)
        {
            if (File.Exists(_tool))
            {
                if (ExecuteTool("--self-update") == null)
                {
                    // Require elevation
                    ExecuteTool("--self-update", true);
                }

                // If this read gives null, the following ExecuteTool returns null, so info ends up
                // null.
                _tool = RegistryAccessor.GetValue(_toolRegistry, "location", null) as string;
                this.info = ExecuteTool("--release-notes-url");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Release-notes URL cached by InitializeAutoUpdate; null before that call or when the tool
        /// query failed.
        /// </summary>
        private string info;


        public override string GetUpdateDownloadURL(bool fullUpdate, AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null)
        {
            if (fullUpdate)
            {
                return null;
            }

            try
            {
                var url = ExecuteTool("--download-url");
                if ((url != null) && (url.StartsWith("http")))
                {
                    return "cmd://\"" + _tool + "\" --download-url";
                }
            }
            catch (Exception)
            {
            }

            return "http://upgrade.sonosim.com/Software/";
        }

        public override string GetUpdateVersionURL(bool fullUpdate, AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null)
        {
            if (fullUpdate)
            {
                return null;
            }

            if (Environment.CommandLine != null && Environment.CommandLine.Contains("/showproductinstall"))
            {
                if (InstallationProductInfo.StaticLogCallback != null) { InstallationProductInfo.StaticLogCallback("GetUpdateVersionURL: Don't call sonosim during MDT"); }
                return "";
            }
            if (_tool == null)
            {
                return "";
            }
            lock (_toolLock)
            {
                return "cmd://\"" + _tool + "\" --latest-version";
            }
        }

        public override string GetUpdateInformationURL(AutoUpdateURLHelper.AutoUpdateLocationEnum location, string customBetaLocation = null)
        {
            return this.info;
        }

        /// <summary>
        /// The upgrade always runs elevated, with the downloaded file as its path argument. The
        /// method returns true in every case and reports the outcome through the out parameters:
        /// success is true when the tool exited with code 0, and error is set only when an
        /// exception escaped ExecuteTool.
        /// </summary>
        public override bool InstallDownloadedFile(string targetFile, out bool success, out string error)
        {
            try
            {
                string retval = ExecuteTool("--upgrade \"--upgrade-path=" + targetFile + "\"", true);
                success = retval != null;
                error = null;
            }
            catch (Exception ex)
            {
                success = false;
                error = ex.Message;
            }
            return true;
        }

        /// <summary>
        /// Runs the same probe as GetUpdateDownloadURL: true only when the tool reports a URL
        /// starting with http.
        /// </summary>
        public override bool IsDownloadSeparate()
        {
            try
            {
                var url = ExecuteTool("--download-url");
                if ((url != null) && (url.StartsWith("http")))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        #endregion
        public long GetUpdateSize()
        {
            try
            {
                // long.Parse throws on the null from a failed run and on non-numeric text, so both
                // cases yield 0.
                return long.Parse(ExecuteTool("--upgrade-download-size"));
            }
            catch
            {
                return 0;
            }
        }

        public string GetCaseLegendsURL()
        {
            try
            {
                // A failed run returns null here, not an empty string; the empty string comes only
                // from an exception.
                return ExecuteTool("--case-legend-url");
            }
            catch
            {
                return "";
            }
        }

    }
}
