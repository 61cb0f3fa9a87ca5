/*
 * Keeps one table of product descriptors, keyed by InstallationEnum, which Initialize builds from
 * fixed registry key paths whenever an InstallationManager is constructed, the static singleton
 * included. Callers fetch a descriptor with GetInstallation, by enum value or by case-insensitive
 * name, and then read or write that product's registry data through the descriptor's helpers. The
 * patch methods all build paths of the form Patches\<Version>\<patch number> under the product's
 * main registry path, so patch records are kept per installed version. GetBranchOrNull reads a
 * Branch value from an Uninstall entry, and GetBetaOrNull returns that value only when it contains
 * beta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.ComponentModel;
using System.Reflection;
using Lleap.Common.Abstractions;


namespace UnifiedTools
{
    public class InstallationManager {
        /// <summary>
        /// Initialize concatenates every product key path from these three strings, so reassigning
        /// one only affects entries built by a later Initialize call. The trailing backslash lets a
        /// name be appended directly to form a subkey path.
        /// </summary>
        public static string UINSTALL_REG_BASE_KEY = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        public static string REG_BASE_KEY = @"HKEY_LOCAL_MACHINE\Software\Zalrevel Medical\";
        /// <summary>
        /// Used only by the SimViewer entry, for its second and fifth constructor arguments.
        /// </summary>
        public static string TELBETRA_REG_BASE_KEY = @"HKEY_LOCAL_MACHINE\Software\TelbeTra\";

        /// <summary>
        /// Value name that GetBranchOrNull reads under UINSTALL_REG_BASE_KEY plus the descriptor's
        /// ProductName.
        /// </summary>
        private const string REG_VALUE_BRANCH = "Branch";
        /// <summary>
        /// GetBetaOrNull matches this case-insensitively anywhere in the branch string, so "Beta",
        /// "2.0-BETA" and "openbeta" all match.
        /// </summary>
        private const string BETA_INDICATOR = "beta";

        /// <summary>
        /// Each member is a key into installations; Initialize adds an entry for all of them, and
        /// None maps to a placeholder that reports itself installed.
        /// </summary>
        public enum InstallationEnum {
            None,
            InstructorApplication,
            LicenseManager,
            SimDesigner,
            PatientMonitor,
            NetConfigTool,
            ConnectionService,
            LanguageSelector,
            ManikinUpdate,
            Documentation,
            SimViewer,
            LLEAPHome,
            SonoSim,
            ACLS_RQI,
            BLS_RQI,
            SimMom,
            SimNewB,
            SimMan3G,
            ResusciAnne,
            SimJunior,
            VitalSim,
            PCSkillRep
        }

        #region singleton
        /// <summary>
        /// Static field initializers run in textual order, so the three base-key strings above are
        /// already set when this constructor runs Initialize; placed above them, this field would
        /// build paths without their base keys. Instance field initializers such as installations
        /// run before the constructor body, so the dictionary exists when Initialize fills it.
        /// </summary>
        protected static InstallationManager instance = new InstallationManager();

        /// <summary>
        /// The constructor is public as well, and each new InstallationManager builds its own
        /// dictionary by reading the registry again.
        /// </summary>
        public static InstallationManager Instance { get { return InstallationManager.instance; } }
        #endregion singleton

        /// <summary>
        /// Initialize fills every InstallationEnum member. GetInstallation throws
        /// KeyNotFoundException for any member left out here.
        /// </summary>
        protected Dictionary<InstallationEnum, InstallationProductInfo> installations = new Dictionary<InstallationEnum, InstallationProductInfo>();
        /**
         * Products that are unified-based
         */
        public List<InstallationEnum> UnifiedProducts = new List<InstallationEnum> {
                InstallationEnum.InstructorApplication, InstallationEnum.LicenseManager, InstallationEnum.SimDesigner,
                InstallationEnum.PatientMonitor, InstallationEnum.NetConfigTool, InstallationEnum.ConnectionService,
                InstallationEnum.LanguageSelector, InstallationEnum.ManikinUpdate, InstallationEnum.SimViewer,
                InstallationEnum.LLEAPHome};

        /**
         * Products that are controlled by the auto updater
         */
        public List<InstallationEnum> AutoUpdateProducts = new List<InstallationEnum> {
                InstallationEnum.InstructorApplication,   InstallationEnum.LicenseManager, InstallationEnum.SimDesigner,
                InstallationEnum.PatientMonitor, InstallationEnum.NetConfigTool, InstallationEnum.ConnectionService,
                InstallationEnum.LanguageSelector, InstallationEnum.ManikinUpdate, InstallationEnum.SimViewer,
                InstallationEnum.LLEAPHome, InstallationEnum.SonoSim };

        /**
         * All legacy Products that are no longer supported to work with the new manager
         */
        public List<InstallationEnum> LegacyProducts = new List<InstallationEnum> {
                InstallationEnum.ResusciAnne, InstallationEnum.SimJunior, InstallationEnum.SimMan3G, InstallationEnum.SimMom,
                InstallationEnum.SimNewB, InstallationEnum.VitalSim, InstallationEnum.PCSkillRep };

        /// <summary>
        /// Initialize runs here, so the distribution-version registry reads happen at construction;
        /// for the singleton that is when the type is first initialized.
        /// </summary>
        public InstallationManager() {
            this.Initialize();
        }

        /// <summary>
        /// Can be called again to rebuild every entry; it creates new descriptor objects, so
        /// descriptors a caller obtained earlier from GetInstallation keep their old values.
        /// </summary>
        public void Initialize() {
            // Clearing first is what lets a second call succeed: Dictionary.Add throws
            // ArgumentException on a key that is already present, and every entry below except
            // None is inserted with Add.
            this.installations.Clear();

            // The None entry passes null for every path and has Installed forced to true, so
            // looking up InstallationEnum.None yields a descriptor that reports itself installed
            // instead of throwing KeyNotFoundException.
            InstallationProductInfo noInstallationProduct = new UpdaterBasedInstallationProductInfo("None", null, null, null, null, null);
            noInstallationProduct.Installed = true;
            this.installations[InstallationEnum.None] = noInstallationProduct;

            #region UNIFIED
            {
                #region instructor
                // Entries share one positional pattern: a display name, the product's own key, its
                // key under UINSTALL_REG_BASE_KEY, a value name such as DisplayVersion, a further
                // key and value name, an optional list of other InstallationEnum members, an
                // argument passed as null here, and a relative executable path. This entry's list
                // names nine other products.
                this.installations.Add(InstallationEnum.InstructorApplication , new UpdaterBasedInstallationProductInfo(
                                                                     "LLEAP",
                                                                     REG_BASE_KEY + @"Zalrevel Instructor Application",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel Instructor Application",
                                                                     "DisplayVersion",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel Instructor Application",
                                                                     "UninstallString",
                                                                     new List<InstallationEnum>() { InstallationEnum.PatientMonitor, InstallationEnum.SimDesigner, InstallationEnum.Documentation, InstallationEnum.LanguageSelector, InstallationEnum.LicenseManager, InstallationEnum.LLEAPHome, InstallationEnum.ManikinUpdate, InstallationEnum.NetConfigTool, InstallationEnum.SimViewer },
                                                                     null,
                                                                     @"InstructorApplication\InstructorApplication.exe"
                                                                     ));
                // The distribution version comes from a separate Uninstall entry rather than the
                // one passed above. This block runs after Add because the indexer needs the entry
                // to exist. A failed read is swallowed and a missing value gives null through ?.,
                // so Initialize goes on to the next product either way.
                try {
                    this.installations[InstallationEnum.InstructorApplication].DistributionVersion = RegistryAccessor.GetValue(UINSTALL_REG_BASE_KEY + @"Instructor Application Distribution", "VersionNr")?.ToString();
                } catch (Exception) {
                }
                #endregion

                #region patientmonitor
                // Reads its version from VersionNr, and its product list is the
                // InstructorApplication list without PatientMonitor, SimDesigner and SimViewer.
                this.installations.Add(InstallationEnum.PatientMonitor , new UpdaterBasedInstallationProductInfo(
                                                                   "Patient Monitor",
                                                                   REG_BASE_KEY + @"Zalrevel Patient Monitor Application",
                                                                    UINSTALL_REG_BASE_KEY + @"Zalrevel Patient Monitor Application",
                                                                   "VersionNr",
                                                                   UINSTALL_REG_BASE_KEY + @"Zalrevel Patient Monitor Application",
                                                                   "UninstallString",
                                                                     new List<InstallationEnum>() { InstallationEnum.Documentation, InstallationEnum.LanguageSelector, InstallationEnum.LicenseManager, InstallationEnum.LLEAPHome, InstallationEnum.ManikinUpdate, InstallationEnum.NetConfigTool },
                                                                   null,
                                                                   @"PatientmonitorApplication\PatientMonitorApplication.exe"
                                                                   ));
                // Follows the same pattern as the InstructorApplication distribution read: errors
                // are ignored and an absent value gives null.
                try {
                    this.installations[InstallationEnum.PatientMonitor].DistributionVersion = RegistryAccessor.GetValue(UINSTALL_REG_BASE_KEY + @"Zalrevel Patient Monitor Distribution", "VersionNr")?.ToString();
                } catch (Exception) {
                }
                #endregion

                #region licencemanager
                // Only six arguments are passed, so the product list, the null argument and the
                // executable path take whatever the six-argument constructor form supplies; the
                // same holds for every six-argument entry below.
                this.installations.Add(InstallationEnum.LicenseManager , new UpdaterBasedInstallationProductInfo(
                                                                    "License Manager",
                                                                    REG_BASE_KEY + @"Zalrevel License Manager",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel License Manager",
                                                                    "DisplayVersion",
                                                                    UINSTALL_REG_BASE_KEY + @"Zalrevel License Manager",
                                                                   "UninstallString"
                ));
                #endregion

                #region simdesigner
                // The product key uses the plain folder name SimDesigner, while its Uninstall
                // entry has a prefixed name, so here the two paths differ. The version value name
                // is VersionNr.
                this.installations.Add(InstallationEnum.SimDesigner , new UpdaterBasedInstallationProductInfo(
                                                                  "SimDesigner",
                                                                  REG_BASE_KEY + @"SimDesigner",
                                                                   UINSTALL_REG_BASE_KEY + @"Zalrevel SimDesigner",
                                                                  "VersionNr",
                                                                  UINSTALL_REG_BASE_KEY + @"Zalrevel SimDesigner",
                                                                   "UninstallString",
                                                                    new List<InstallationEnum>() { InstallationEnum.Documentation, InstallationEnum.LanguageSelector }
                                                                  ));
                // The distribution version comes from a third Uninstall entry, separate from both
                // keys above.
                try {
                    this.installations[InstallationEnum.SimDesigner].DistributionVersion = RegistryAccessor.GetValue(UINSTALL_REG_BASE_KEY + @"SimDesigner Distribution", "VersionNr")?.ToString();
                } catch (Exception) {
                }
                #endregion

                #region connectionservice
                // Uses one Uninstall entry both for the version and for the fifth and sixth
                // arguments, with no product list or executable path.
                this.installations.Add(InstallationEnum.ConnectionService , new UpdaterBasedInstallationProductInfo(
                                                                     "Connection Service",
                                                                     REG_BASE_KEY + @"Zalrevel Connection Service",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel Connection Service",
                                                                     "DisplayVersion",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel Connection Service",
                                                                     "UninstallString"
                                                                     ));
                #endregion

                #region netconfigtool
                // The first argument differs from the registry folder name; only the second, third
                // and fifth arguments hold key paths.
                this.installations.Add(InstallationEnum.NetConfigTool , new UpdaterBasedInstallationProductInfo(
                                                                    "Network Configuration",
                                                                    REG_BASE_KEY + @"Zalrevel 3G Network Configuration",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel 3G Network Configuration",
                                                                    "DisplayVersion",
                                                                      UINSTALL_REG_BASE_KEY + @"Zalrevel 3G Network Configuration",
                                                                   "UninstallString"
                                                                    ));
                #endregion


                #region languageselector
                // The executable path is a bare file name, unlike the InstructorApplication and
                // PatientMonitor paths, which start with a subfolder.
                this.installations.Add(InstallationEnum.LanguageSelector , new UpdaterBasedInstallationProductInfo(
                                                                        "Language Selector",
                                                                        REG_BASE_KEY + @"Zalrevel Language Selector",
                                                                         UINSTALL_REG_BASE_KEY + @"Zalrevel Language Selector",
                                                                        "DisplayVersion",
                                                                        UINSTALL_REG_BASE_KEY + @"Zalrevel Language Selector",
                                                                       "UninstallString",
                                                                      null,
                                                                      null,
                                                                      @"LanguageSelector.exe"
                                                                      ));
                #endregion

                #region manikinupdate
                // Named in the InstructorApplication and PatientMonitor product lists, while its
                // own entry passes no list.
                this.installations.Add(InstallationEnum.ManikinUpdate , new UpdaterBasedInstallationProductInfo(
                                                                      "Simulator Firmware & Network Wizard",
                                                                      REG_BASE_KEY + @"Zalrevel Manikin Update",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel Manikin Update",
                                                                      "DisplayVersion",
                                                                      UINSTALL_REG_BASE_KEY + @"Zalrevel Manikin Update",
                                                                    "UninstallString"
                                                                      ));
                #endregion

                #region documentation
                // Appears in the product lists of InstructorApplication, PatientMonitor and
                // SimDesigner, but in none of UnifiedProducts, AutoUpdateProducts or
                // LegacyProducts.
                this.installations.Add(InstallationEnum.Documentation , new UpdaterBasedInstallationProductInfo(
                                                                    "Documentation Viewer",
                                                                    REG_BASE_KEY + @"Zalrevel Documentation Viewer",
                                                                     UINSTALL_REG_BASE_KEY + @"Zalrevel Documentation Viewer",
                                                                    "DisplayVersion",
                                                                    UINSTALL_REG_BASE_KEY + @"Zalrevel Documentation Viewer",
                                                                   "UninstallString"
                                                                    ));
                #endregion

                #region simviewer
                // Unlike the other entries, this product keeps its settings and install path under
                // the TELBETRA base key, and its uninstall location is given as a tagged string
                // rather than a plain key path.
                this.installations.Add(InstallationEnum.SimViewer , new UpdaterBasedInstallationProductInfo(
                                                               "Session Viewer",
                                                               TELBETRA_REG_BASE_KEY + @"SimViewer",
                                                               "#DisplayName:Session Viewer#" + UINSTALL_REG_BASE_KEY,
                                                               "DisplayVersion",
                                                               TELBETRA_REG_BASE_KEY + @"SimViewer",
                                                               "InstallPath",
                                                               null,
                                                               null,
                                                               @"SimViewer.exe"
                                                               ));
                #endregion

                #region simman
                // SimMan3G, SimMom, SimJunior, VitalSim and LLEAPHome pass the product key itself,
                // with value name Path, as their fifth and sixth arguments, not an Uninstall
                // entry. This one reads its version from VersionNr.
                this.installations.Add(InstallationEnum.SimMan3G , new UpdaterBasedInstallationProductInfo(
                                                                 "SimMan3G",
                                                                 REG_BASE_KEY + @"SimMan 3G",
                                                                 UINSTALL_REG_BASE_KEY + @"SimMan 3G",
                                                                 "VersionNr",
                                                                 REG_BASE_KEY + @"SimMan 3G",
                                                                 "Path"
                           ));
                #endregion

                #region simmom
                // Same layout as SimMan3G, except that the version value name is DisplayVersion.
                this.installations.Add(InstallationEnum.SimMom , new UpdaterBasedInstallationProductInfo(
                                                                 "SimMom",
                                                                 REG_BASE_KEY + @"SimMom Instructor Application",
                                                                 UINSTALL_REG_BASE_KEY + @"SimMom Instructor Application",
                                                                 "DisplayVersion",
                                                                 REG_BASE_KEY + @"SimMom Instructor Application",
                                                                 "Path"
                           ));
                #endregion

                #region simnewb
                // The Uninstall entry is named by a GUID rather than by a product name, and the
                // fifth and sixth arguments point at that entry's InstallLocation value instead of
                // the product key.
                this.installations.Add(InstallationEnum.SimNewB , new UpdaterBasedInstallationProductInfo(
                                                                "SimNewB",
                                                                REG_BASE_KEY + @"SimNewB",
                                                                UINSTALL_REG_BASE_KEY + @"{29EC74CE-2440-488F-B409-6EDD6D6C72E0}",
                                                                "DisplayVersion",
                                                                UINSTALL_REG_BASE_KEY + @"{29EC74CE-2440-488F-B409-6EDD6D6C72E0}",
                                                                "InstallLocation"
                                                                ));
                #endregion

                #region resusci
                // The fifth argument is an "@" Program Files path rather than a registry key, so no
                // value name is read for it and the sixth argument is null.
                this.installations.Add(InstallationEnum.ResusciAnne , new UpdaterBasedInstallationProductInfo(
                                                                    "Resusci Anne SkillReporter",
                                                                    UINSTALL_REG_BASE_KEY + @"{E6BAC99B-AC96-434E-994A-97FF90FF6C8D}",
                                                                     UINSTALL_REG_BASE_KEY + @"{E6BAC99B-AC96-434E-994A-97FF90FF6C8D}",
                                                                     "DisplayVersion",
                                                                    "@Zalrevel Medical\\Resusci Anne Wireless SkillReporter",
                                                                    null
                                                                    ));
                #endregion

                #region simjunior
                // Same shape as SimMom: the product key plus Path for the fifth and sixth
                // arguments.
                this.installations.Add(InstallationEnum.SimJunior , new UpdaterBasedInstallationProductInfo(
                                                                  "SimJunior",
                                                                  REG_BASE_KEY + @"SimJunior Instructor Application",
                                                                 UINSTALL_REG_BASE_KEY + @"SimJunior Instructor Application",
                                                                 "DisplayVersion",
                                                                 REG_BASE_KEY + @"SimJunior Instructor Application",
                                                                 "Path"
                           ));
                #endregion

                #region vitalsim
                // Like the other entries in LegacyProducts that use Path, the product key serves
                // for both the second and fifth arguments.
                this.installations.Add(InstallationEnum.VitalSim , new UpdaterBasedInstallationProductInfo(
                                                                 "VitalSim",
                                                                 REG_BASE_KEY + @"VitalSim",
                                                                 UINSTALL_REG_BASE_KEY + @"VitalSim",
                                                                 "DisplayVersion",
                                                                 REG_BASE_KEY + @"VitalSim",
                                                                 "Path"
                                                                 ));
                #endregion

                #region lleaphome
                // LLEAPHome belongs to UnifiedProducts and AutoUpdateProducts, yet its entry uses
                // the layout of SimMan3G and SimMom, with the product key and Path as fifth and
                // sixth arguments.
                this.installations.Add(InstallationEnum.LLEAPHome , new UpdaterBasedInstallationProductInfo(
                                                                 "Zalrevel Simulation Home",
                                                                 REG_BASE_KEY + @"Zalrevel Simulation Home",
                                                                 UINSTALL_REG_BASE_KEY + @"Zalrevel Simulation Home",
                                                                 "DisplayVersion",
                                                                 REG_BASE_KEY + @"Zalrevel Simulation Home",
                                                                 "Path"
                                                                 ));
                #endregion

                #region PCSkillRep
                // All three key arguments are the same GUID-named Uninstall entry, which supplies
                // both DisplayVersion and InstallLocation.
                this.installations.Add(InstallationEnum.PCSkillRep , new UpdaterBasedInstallationProductInfo(
                                                                 "Zalrevel PC Skillreporting System",
                                                                 UINSTALL_REG_BASE_KEY + @"{F66F06C8-A3BB-4C1D-A4DF-D5B7F0FFDD23}",
                                                                 UINSTALL_REG_BASE_KEY + @"{F66F06C8-A3BB-4C1D-A4DF-D5B7F0FFDD23}",
                                                                 "DisplayVersion",
                                                                 UINSTALL_REG_BASE_KEY + @"{F66F06C8-A3BB-4C1D-A4DF-D5B7F0FFDD23}",
                                                                 "InstallLocation"
                                                                 ));
                #endregion

                #region sonosim
                // Built from its own subclass with no arguments, so every key and path for this
                // entry is left to SonoSimInstallationProductInfo.
                this.installations.Add(InstallationEnum.SonoSim, new SonoSimInstallationProductInfo());
                #endregion

                #region acls
                // As with PCSkillRep, one Uninstall entry serves all three key arguments, but here
                // the sixth argument is UninstallString.
                this.installations.Add(InstallationEnum.ACLS_RQI , new UpdaterBasedInstallationProductInfo(
                                                                 "ACLS RQI",
                                                                UINSTALL_REG_BASE_KEY + @"ACLS 2010 RQI Skills Test Scorm",
                                                                UINSTALL_REG_BASE_KEY + @"ACLS 2010 RQI Skills Test Scorm",
                                                                 "DisplayVersion",
                                                                UINSTALL_REG_BASE_KEY + @"ACLS 2010 RQI Skills Test Scorm",
                                                                "UninstallString"
                                                                 ));
                #endregion

                #region bls
                // Mirrors ACLS_RQI, using its own Uninstall entry name.
                this.installations.Add(InstallationEnum.BLS_RQI , new UpdaterBasedInstallationProductInfo(
                                                                 "BLS RQI",
                                                                UINSTALL_REG_BASE_KEY + @"BLS 2010 RQI Skills Test Scorm",
                                                                 UINSTALL_REG_BASE_KEY + @"BLS 2010 RQI Skills Test Scorm",
                                                                 "DisplayVersion",
                                                                UINSTALL_REG_BASE_KEY + @"BLS 2010 RQI Skills Test Scorm",
                                                                "UninstallString"
                                                                 ));
                #endregion
            }
            #endregion

        }

        #region patches
        /// <summary>
        /// Converts the string to UTF-8 bytes and deserializes them as one PatchProductContainer,
        /// with a new XmlSerializer built on each call. Malformed XML, or a root element that does
        /// not match the type, makes Deserialize throw InvalidOperationException.
        /// </summary>
        public UnifiedTools_CS.PatchProductContainer LoadPatchesFromString(string xmlData) {
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(UnifiedTools_CS.PatchProductContainer));

            return xs.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xmlData))) as UnifiedTools_CS.PatchProductContainer;
        }

        /// <summary>
        /// A patch counts as blocked when the Block string in its own key holds a "1" at any
        /// position, whichever blocking patch wrote it. SetPatchBlocked writes one character per
        /// blocking patch, so "-1-" and "0--1" are blocked, while "000" and a missing value are
        /// not. The path uses the current Version, so blocks recorded under another version are not
        /// seen.
        /// </summary>
        public bool IsPatchBlocked(InstallationEnum product, UnifiedTools_CS.PatchProductInfo.PatchEnum patchEnum) {
            InstallationProductInfo info = this.GetInstallation(product);
            string blockenc = info.GetProductRegistryEntry("Patches\\" + info.Version + "\\" + ((int)patchEnum), "Block");

            if (blockenc == null)
                return false;

            if (blockenc.Contains("1"))
                return true;

            return false;
        }

        /// <summary>
        /// Collects the Name value of every subkey under Patches\&lt;Version&gt; that has an
        /// Installed value, whatever that value holds; SetPatchAdded writes both. Keys created only
        /// by SetPatchBlocked have Name but no Installed, so they stay out of the list. A matching
        /// key without Name adds a null item.
        /// </summary>
        public List<string> GetPatches(InstallationEnum product) {
            InstallationProductInfo info = this.GetInstallation(product);

            List<string> patches = new List<string>();

            // Any exception stops the scan, and the names gathered so far are returned instead of
            // the call failing.
            try {
                foreach (string subKey in info.GetProductRegistrySubKeys("Patches\\" + info.Version)) {
                    if (info.GetProductRegistryEntry("Patches\\" + info.Version + "\\" + subKey, "Installed") != null) {
                        patches.Add(info.GetProductRegistryEntry("Patches\\" + info.Version + "\\" + subKey, "Name"));
                    }
                }
            } catch (Exception) {
            }

            return patches;
        }

        /// <summary>
        /// Deletes the patch's whole key, Block string included, so blocks recorded against this
        /// patch go together with its Name and Installed values. RemoveProductRegistryKey deletes
        /// the same relative path from both the machine and current-user hives.
        /// </summary>
        public void SetPatchRemoved(InstallationEnum product, UnifiedTools_CS.PatchProductInfo.PatchEnum patch) {
            InstallationProductInfo info = this.GetInstallation(product);
            info.RemoveProductRegistryKey("Patches\\" + info.Version + "\\" + ((int)patch));
        }

        /// <summary>
        /// Writes Name as the enum member's name and Installed as "1", the two values GetPatches
        /// looks for. The key is the patch's numeric value: patch value 4 under Version 2.1 goes to
        /// Patches\2.1\4.
        /// </summary>
        public void SetPatchAdded(InstallationEnum product, UnifiedTools_CS.PatchProductInfo.PatchEnum patch) {
            InstallationProductInfo info = this.GetInstallation(product);

            info.SetProductRegistryEntry("Patches\\" + info.Version + "\\" + ((int)patch), "Name", patch.ToString());
            info.SetProductRegistryEntry("Patches\\" + info.Version + "\\" + ((int)patch), "Installed", "1");
        }

        /// <summary>
        /// For each entry in blockedPatches, records in that patch's Block string whether patch
        /// blocks it, at index (int)patch - 1, as '1' or '0'; positions never set hold '-'.
        /// Example: patch value 3 with no Block string pads "" to "---" and sets "--1"; a later
        /// call with patch value 1 and blocked false makes it "0-1". An empty list writes nothing.
        /// </summary>
        public void SetPatchBlocked(InstallationEnum product, UnifiedTools_CS.PatchProductInfo.PatchEnum patch, List<UnifiedTools_CS.PatchProductInfo.PatchEnum> blockedPatches, bool blocked) {
            InstallationProductInfo info = this.GetInstallation(product);

            foreach (UnifiedTools_CS.PatchProductInfo.PatchEnum blockedPatch in blockedPatches) {
                int key = (int)blockedPatch;

                string keys = info.GetProductRegistryEntry("Patches\\" + info.Version + "\\" + key, "Block");
                if (keys == null)
                    keys = "";

                // Padding ensures that index (int)patch - 1 exists. (int)patch must be at least 1:
                // with 0 the loop does nothing and index -1 makes the StringBuilder indexer throw.
                while (keys.Length < (int)patch) {
                    keys += "-";
                }

                StringBuilder keysb = new StringBuilder(keys);
                keysb[(int)patch - 1] = (blocked) ? '1' : '0';
                keys = keysb.ToString();

                info.SetProductRegistryEntry("Patches\\" + info.Version + "\\" + key, "Block", keys);
                // Also stores the blocked patch's own name, so the key is labelled even if that
                // patch was never added; no Installed value is written, so GetPatches still skips
                // it.
                info.SetProductRegistryEntry("Patches\\" + info.Version + "\\" + key, "Name", ((UnifiedTools_CS.PatchProductInfo.PatchEnum)key).ToString());
            }
        }
        #endregion

        #region installation get

        /// <summary>
        /// Parses the name ignoring case, so "simdesigner" returns the SimDesigner entry. An
        /// unknown name makes Enum.Parse throw ArgumentException. A numeric string such as "3"
        /// parses to that underlying value, here SimDesigner, and "99" then fails the dictionary
        /// lookup.
        /// </summary>
        public InstallationProductInfo GetInstallation(string installationEnumString) {
            return GetInstallation((InstallationEnum)Enum.Parse(typeof(InstallationEnum), installationEnumString, true));
        }

        /// <summary>
        /// Indexes the dictionary directly, so a value with no entry, such as an integer cast
        /// outside the enum, throws KeyNotFoundException instead of returning null.
        /// </summary>
        public InstallationProductInfo GetInstallation(InstallationEnum installationEnum) {
            return this.installations[installationEnum];
        }

        /// <summary>
        /// Finds the descriptor whose InstallPath occurs inside the directory of the executing
        /// assembly. CodeBase is a URI string, so the directory keeps its file: prefix, which is
        /// why a substring test is used instead of a path comparison; the test is case-sensitive.
        /// Entries are tried in dictionary enumeration order and the first hit wins; the result is
        /// null when no entry matches or none has an InstallPath.
        /// </summary>
        public InstallationProductInfo GetRunningInstallation() {
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);

            foreach (KeyValuePair<InstallationEnum, InstallationProductInfo> val in this.installations) {
                if (val.Value != null && val.Value.InstallPath != null && currentPath.Contains(val.Value.InstallPath)) {
                    return val.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for a product not marked installed; otherwise reads Branch from the
        /// Uninstall subkey named after the descriptor's ProductName, and returns null when that
        /// value is absent.
        /// </summary>
        public string GetBranchOrNull(InstallationManager.InstallationEnum product) {
            UpdaterBasedInstallationProductInfo info = Instance.GetInstallation(product) as UpdaterBasedInstallationProductInfo;
            if (!info.Installed)
                return null;

            // Reads straight through RegistryAccessor at the machine path, without the per-user
            // lookup and WOW6432Node fallback of GetRegistryValue. ?.ToString() turns a missing
            // value into null and a non-string value into its text.
            return RegistryAccessor.GetValue(UINSTALL_REG_BASE_KEY + info.ProductName, REG_VALUE_BRANCH)?.ToString();
        }

        /// <summary>
        /// Returns the whole branch string, not just a flag, when it contains "beta" in any letter
        /// case at any position, the first character included. Otherwise it returns null.
        /// </summary>
        public string GetBetaOrNull(InstallationManager.InstallationEnum product) {
            // A product that is not installed, or has no Branch value, gives null here and
            // therefore null overall.
            string branch = this.GetBranchOrNull(product);
            if (!string.IsNullOrEmpty(branch) && branch.IndexOf(BETA_INDICATOR, StringComparison.InvariantCultureIgnoreCase) >= 0) {
                return branch;
            }

            return null;
        }

        #endregion
    }
}
