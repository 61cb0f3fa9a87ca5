/*
 * Adapts a RegistryKey to IRegistryKey by forwarding every member to the wrapped key, so callers
 * can work against the interface. Opening or creating a subkey returns a new wrapper through Wrap.
 * Wrap keeps null as null, so a subkey that isn't there reads as null rather than as a wrapper
 * around nothing.
 */
using Microsoft.Win32;

namespace Lleap.Common.Abstractions
{
    public class RegistryKeyWrapper
        : IRegistryKey
    {
        private readonly RegistryKey _key;

        /// <summary>
        /// The key is stored as given, with no null check, so a null key only fails when a member
        /// is first used.
        /// </summary>
        public RegistryKeyWrapper(RegistryKey key)
        {
            _key = key;
        }

        public string Name => _key.Name;

        public object GetValue(string name, object defaultValue = default(object)) => _key.GetValue(name, defaultValue);

        public void SetValue(string name, object value) => _key.SetValue(name, value);
        public void SetValue(string name, object value, RegistryValueKind valueKind) => _key.SetValue(name, value, valueKind);

        /// <summary>
        /// throwOnMissingSubKey is passed on as the value-missing flag of RegistryKey.DeleteValue.
        /// With the default of false, deleting an absent value does nothing.
        /// </summary>
        public void DeleteValue(string name, bool throwOnMissingSubKey = false) => _key.DeleteValue(name, throwOnMissingSubKey);

        public string[] GetValueNames() => _key.GetValueNames();

        public IRegistryKey OpenSubKey(string name, bool writable = false) => Wrap(_key.OpenSubKey(name, writable));
        public IRegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) => Wrap(_key.OpenSubKey(name, permissionCheck));

        public IRegistryKey CreateSubKey(string name, bool writable = false) => Wrap(_key.CreateSubKey(name, writable));
        public IRegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck) => Wrap(_key.CreateSubKey(name, permissionCheck));

        public void DeleteSubKey(string name, bool throwOnMissingSubKey = false) => _key.DeleteSubKey(name, throwOnMissingSubKey);
        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey = false) => _key.DeleteSubKeyTree(subkey, throwOnMissingSubKey);

        public string[] GetSubKeyNames() => _key.GetSubKeyNames();

        /// <summary>
        /// Disposing the wrapper disposes the wrapped key, so each wrapper, including those
        /// returned by Wrap, owns its key.
        /// </summary>
        public void Dispose() => _key.Dispose();

        private static IRegistryKey Wrap(RegistryKey key) => key != null ? new RegistryKeyWrapper(key) : null;
    }
}
