/*
 * Wraps the registry operations a caller needs behind an interface: reading, writing and deleting
 * values, and opening, creating, deleting and listing subkeys. It uses the Microsoft.Win32
 * value-kind and permission-check types. Because the interface extends IDisposable, every key
 * returned by OpenSubKey or CreateSubKey is its own handle for the caller to dispose.
 */
using Microsoft.Win32;
using System;

namespace Lleap.Common.Abstractions
{
    public interface IRegistryKey
        : IDisposable
    {
        string Name { get; }

        object GetValue(string name, object defaultValue = default(object));

        void SetValue(string name, object value);
        void SetValue(string name, object value, RegistryValueKind valueKind);

        void DeleteValue(string name, bool throwOnMissingSubKey = false);

        string[] GetValueNames();

        /// <summary>
        /// Subkeys come back as IRegistryKey again, so nested keys go through the same abstraction.
        /// </summary>
        IRegistryKey OpenSubKey(string name, bool writable = false);
        IRegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck);

        IRegistryKey CreateSubKey(string name, bool writable = false);
        IRegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck);

        void DeleteSubKey(string name, bool throwOnMissingSubKey = false);
        void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey = false);

        string[] GetSubKeyNames();
    }
}
