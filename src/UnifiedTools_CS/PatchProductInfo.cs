/*
 * Serializable patch descriptions, plus the checks that decide whether a patch applies on this
 * machine. PatchProductInfo.IsValid combines product requirements, resolved through
 * InstallationManager.Instance, with a single HTTP reachability probe of the download URL whose
 * result is cached per instance. SpecificRegistry and SpecificCommand read a registry value or a
 * program's output and compare it with an expected Value. Codeword returns whichever of the two it
 * holds, checking the registry first.
 */
using Lleap.Common.Abstractions;

using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;

using UnifiedTools_CS;


namespace UnifiedTools_CS
{
    public class PatchProductContainer
    {
        /// <summary>
        /// The list starts empty, never null.
        /// </summary>
        public List<PatchProductInfo> Patches = new List<PatchProductInfo>();
    }

    [Serializable]
    public class PatchProductInfo
    {
        /// <summary>
        /// Probe cache: _checkedAccess becomes true after the first download check, and _canAccess
        /// keeps its result; neither is written by XML serialization.
        /// </summary>
        [XmlIgnore()]
        bool _checkedAccess;
        [XmlIgnore()]
        bool _canAccess;

        public string PatchName { get; set; }
        public string PatchDescription { get; set; }
        public string DownloadURL { get; set; }
        public string Version { get; set; }



        public string InstalledVersionRegistryLocation { get; set; }
        public string InstalledExecutionRegistryLocation { get; set; }
        public string InstalledUninstallRegistryLocation { get; set; }

        public string PreDownloadText { get; set; }
        public string PreInstallText { get; set; }
        public string PostInstallText { get; set; }


        /// <summary>
        /// PatchID stores these numeric values. IsValid refuses NewProduct when refuseIfProduct is
        /// set, and skips the blocking check for None.
        /// </summary>
        public enum PatchEnum { NewProduct = -1, None = 0, VCA = 1, MU = 2, ELO_1_0 = 3, ELO_1_1 = 4, VCA_5_2 = 5, VCA_5_3 = 6, VOC_5_4 = 7, LSH_5_4 = 8, Win10_5_4 = 9, SV_5_4 = 10, AdHoc_5_4 = 11, ELO_6_3 = 12, PPC_6_3 = 13, SSS_6_3 = 14, SimMom_6_3 = 15, SFN_6_4 = 16, FIP_6_8 = 17, HP_7_0 = 18, LSC_7_2 = 19, ASL5000_BB_7_3 = 20, SD_8_5 = 21 };

        public string IconName { get; set; }
        public int PatchID { get; set; }

        public List<SpecificProductVersion> RequiredProducts { get; set; }


        public List<SpecificProductVersion> HandledProducts { get; set; }



        /// <summary>
        /// Checks in order: the NewProduct refusal, every required product valid, at least one
        /// handled product valid, not every valid handled product blocked, then download
        /// reachability.
        /// </summary>
        public bool IsValid(bool refuseIfProduct = true, bool refuseIfCannotDownload = true)
        {
            if ((refuseIfProduct) && (PatchID == (int)PatchEnum.NewProduct))
            {
                return false;
            }

            // A null or empty list passes its check.
            if (RequiredProducts != null && RequiredProducts.Count > 0)
            {
                foreach (SpecificProductVersion prod in RequiredProducts)
                {
                    if (!prod.IsValid())
                    {
                        return false;
                    }
                }
            }

            if (HandledProducts != null && HandledProducts.Count > 0)
            {
                bool any = false;
                foreach (SpecificProductVersion prod in HandledProducts)
                {
                    if (prod.IsValid())
                    {
                        any = true;
                        break;
                    }
                }
                if (!any)
                {
                    return false;
                }
            }

            // check the product is not blocked by another product..
            if (HandledProducts != null && HandledProducts.Count > 0 && PatchID != (int)PatchEnum.None)
            {
                // Only valid handled products are counted. With two valid and one blocked the
                // patch passes; with both blocked, blockedCount equals validCount and it is
                // refused.
                int validCount = 0;
                int blockedCount = 0;
                foreach (SpecificProductVersion prod in HandledProducts)
                {
                    if (prod.IsValid())
                    {
                        validCount++;
                        if (UnifiedTools.InstallationManager.Instance.IsPatchBlocked(prod.Product, (PatchEnum)PatchID))
                        {
                            blockedCount++;
                        }
                    }
                }

                if (blockedCount == validCount)
                {
                    return false;
                }
            }

            // The probe runs once per instance, and later calls return the cached _canAccess. It
            // asks for the range starting at byte 0 with a one-second timeout. The URL counts as
            // reachable only when Content-Length is positive; an exception or an unknown length of
            // -1 gives false. When refuseIfCannotDownload is false, the result is true without
            // probing.
            if (refuseIfCannotDownload && (!_checkedAccess))
            {
                _checkedAccess = true;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DownloadURL);
                    request.Timeout = 1000;
                    request.AddRange(0);
                    request.Headers.Add("Accept-Encoding", "gzip, deflate");
                    using (WebResponse response = request.GetResponse())
                    {
                        _canAccess = (response.ContentLength > 0);
                    }
                }
                catch
                {
                    _canAccess = false;
                }

            }
            else if (!refuseIfCannotDownload)
            {
                return true;
            }
            return _canAccess;
        }


        /// <summary>
        /// PatchID defaults to None, so an entry deserialized without an ID skips the blocking
        /// check.
        /// </summary>
        public PatchProductInfo()
        {
            PatchID = (int)PatchEnum.None;
        }


        public PatchProductInfo(string aName, string aURL, List<SpecificProductVersion> aRequiredProducts, List<SpecificProductVersion> aHandledProducts, PatchEnum aPatchID = PatchEnum.None, string aIconName = "", string aVersion = "")
        {
            Version = aVersion;
            IconName = aIconName;
            PatchID = (int)aPatchID;
            PatchName = aName;
            DownloadURL = aURL;
            RequiredProducts = aRequiredProducts;
            HandledProducts = aHandledProducts;
        }

        /// <summary>
        /// Downloads the icon once, into a fixed folder under the temp path, taking DownloadURL
        /// with .png appended as the source and IconName as the file name. Every failure is
        /// swallowed.
        /// </summary>
        public void TryDownloadIcon()
        {
            try
            {
                if (string.IsNullOrEmpty(IconName))
                {
                    return;
                }
                string folder = Path.Combine(Path.GetTempPath(), "Zalrevel Simulation Setup Assistant");
                // The trailing separator makes the prefix test match whole folder names. An
                // IconName that resolves outside the folder, for example through .. segments,
                // returns without downloading anything.
                string folderRoot = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string file = Path.GetFullPath(Path.Combine(folder, IconName));
                if (!file.StartsWith(folderRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (File.Exists(file))
                {
                    return;
                }

                using (WebClient client = new WebClient())
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    string url = DownloadURL + ".png";

                    if (!File.Exists(file))
                    {
                        client.DownloadFile(new Uri(url), file);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [Serializable]
    public class Codeword
    {
        public string Key { get; set; }
        public SpecificRegistry Registry { get; set; }
        public SpecificCommand Command { get; set; }

        /// <summary>
        /// Registry wins when both are set. An exception, or having neither set, gives an empty
        /// string, while Registry.GetValue itself may return null.
        /// </summary>
        public string GetValue()
        {
            try
            {
                if (Registry != null)
                {
                    return Registry.GetValue();
                }

                if (Command != null)
                {
                    return Command.GetValue();
                }
            }
            catch (Exception){}
            return "";
        }
    }

    [Serializable]
    public class SpecificRegistry
    {
        public string Key { get; set; }

        public string ValueName { get; set; }

        public string DefaultValue { get; set; }

        public string Value { get; set; }

        public bool IsValid()
        {
            try
            {
                var val = GetValue();
                // Null matches only null; otherwise the check is exact, case-sensitive string
                // equality.
                return ((val == null && Value == null) || (val != null && val.Equals(Value)));
            }
            catch
            {
                return false;
            }
        }

        public string GetValue()
        {
            // DefaultValue is passed to the accessor and applied again if the accessor still
            // returns null.
            Object obj = RegistryAccessor.GetValue(Key, ValueName, DefaultValue);

            if (obj == null)
            {
                obj = DefaultValue;
            }

            return obj != null ? obj.ToString() : null;

        }
    }

    [Serializable]
    public class SpecificProductVersion
    {
        public UnifiedTools.InstallationManager.InstallationEnum Product { get; set; }

        public string Version { get; set; }

        public bool IsValid()
        {
            UnifiedTools.InstallationProductInfo info = UnifiedTools.InstallationManager.Instance.GetInstallation(Product);
            // Version is a prefix match: 5.4 matches installed 5.4.1 and also 5.40.2. An empty
            // Version only requires the product to be installed.
            return info.Installed && (string.IsNullOrEmpty(Version) || (info.Version != null && info.Version.StartsWith(Version)));
        }
    }

    [Serializable]
    public class SpecificCommand
    {
        public string Command { get; set; }

        public string Argument { get; set; }

        public string Value { get; set; }

        public bool IsValid(string installationFolder = null)
        {
            try
            {
                // The output is trimmed before the exact comparison; an exception counts as a
                // mismatch.
                return GetValue(installationFolder).Trim().Equals(Value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetValue(string installationFolder = null)
        {
            string output = "";
            string command = Command;
            // Command is resolved under installationFolder only when that folder exists; otherwise
            // it is used as given. If the result is not an existing file, nothing runs and the
            // empty string is returned.
            if (!string.IsNullOrEmpty(installationFolder))
            {
                if (Directory.Exists(installationFolder))
                {
                    command = Path.Combine(installationFolder, Command);
                }
            }
            if (File.Exists(command))
            {
                // Launches through the 64-bit system folder's cmd /C, the same way ExecuteTool
                // does. The exit code is not checked.
                ProcessStartInfo psi = new ProcessStartInfo(Environment.ExpandEnvironmentVariables("%windir%") + "\\sysnative\\cmd.exe");
                psi.Arguments = "/C \"" + command + "\" " + Argument;
                psi.WorkingDirectory = installationFolder;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;

                using (Process p = Process.Start(psi))
                {
                    while (!p.StandardOutput.EndOfStream)
                    {
                        // ReadToEnd collects all remaining output, line breaks included, so the
                        // loop ends after a single pass.
                        output += p.StandardOutput.ReadToEnd();
                    }
                    p.WaitForExit();
                }
            }
            return output;
        }
    }
}
