/*
 * Makes a test's changes to the Windows registry and temp folders undoable. Set and Track record,
 * for each key name, the highest missing key before anything is written, and Folder records a
 * random temp folder. Dispose deletes the recorded keys newest first, then the folders, then
 * reloads the installation manager so the next test sees the restored registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using UnifiedTools;

namespace UnifiedTools.Tests
{
    /// <summary>
    /// Writes registry values and temp folders for one test, and removes every key and folder that
    /// it created when disposed.
    /// </summary>
    internal sealed class RegistryScope : IDisposable
    {
        public const string InstructorKey = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\Zalrevel Instructor Application";

        private readonly List<string> _createdKeys = new List<string>();
        private readonly List<string> _folders = new List<string>();

        /// <summary>Remembers the topmost key of this full key name that does not exist yet.</summary>
        public void Track(string keyName)
        {
            // parts[0] is the hive name, so the walk starts at index 1. For
            // HKEY_CURRENT_USER\Software\A\B, with Software present and A missing, it records
            // HKEY_CURRENT_USER\Software\A and stops. If every level exists nothing is recorded,
            // so keys that were already there are never deleted.
            string[] parts = keyName.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string path = null;
            for (int i = 1; i < parts.Length; i++)
            {
                path = path == null ? parts[i] : path + "\\" + parts[i];
                using (RegistryKey key = Hive(parts[0]).OpenSubKey(path))
                {
                    if (key == null)
                    {
                        _createdKeys.Add(parts[0] + "\\" + path);
                        return;
                    }
                }
            }
        }

        public void Set(string keyName, string valueName, object value)
        {
            // Tracked before writing, since after the write every level exists and nothing would
            // be recorded.
            Track(keyName);
            Registry.SetValue(keyName, valueName, value);
        }

        public string Folder(params string[] subFolders)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _folders.Add(folder);
            return Directory.CreateDirectory(Path.Combine(folder, Path.Combine(subFolders))).FullName;
        }

        /// <summary>Installs InstructorApplication in a new folder (or the given one) and reloads the catalogue.</summary>
        public InstallationProductInfo InstallInstructor(string version = "8.1.2.3", string folder = null)
        {
            folder = folder ?? Folder();
            Set(InstructorKey, "DisplayVersion", version);
            Set(InstructorKey, "UninstallString", Path.Combine(folder, "uninstall.exe"));
            // Tracked so that, if the product's key under the manager's base key is missing now,
            // Dispose deletes whatever the test writes there.
            Track(InstallationManager.REG_BASE_KEY + "Zalrevel Instructor Application");
            InstallationManager.Instance.Initialize();
            return InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.InstructorApplication);
        }

        public void Dispose()
        {
            // Newest first, so a deeper key recorded after its parent was created goes before that
            // parent. With false, a key that no longer exists, such as one recorded twice, raises
            // no error.
            for (int i = _createdKeys.Count - 1; i >= 0; i--)
            {
                int split = _createdKeys[i].IndexOf('\\');
                Hive(_createdKeys[i].Substring(0, split)).DeleteSubKeyTree(_createdKeys[i].Substring(split + 1), false);
            }
            foreach (string folder in _folders)
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            InstallationManager.Instance.Initialize();
        }

        private static RegistryKey Hive(string name)
        {
            // Any name other than HKEY_CURRENT_USER maps to HKEY_LOCAL_MACHINE.
            return name == "HKEY_CURRENT_USER" ? Registry.CurrentUser : Registry.LocalMachine;
        }
    }
}
