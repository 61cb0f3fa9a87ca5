/*
 * Static entry points to the Windows registry. The two hive properties and OpenBaseKey hand back
 * keys wrapped as IRegistryKey, while GetValue and SetValue pass a full key path straight to
 * Registry.
 */
using Microsoft.Win32;

namespace Lleap.Common.Abstractions
{
    public static class RegistryAccessor
    {
        /// <summary>
        /// Each read of either property builds a new wrapper around the hive key.
        /// </summary>
        public static IRegistryKey LocalMachine => new RegistryKeyWrapper(Registry.LocalMachine);

        public static IRegistryKey CurrentUser => new RegistryKeyWrapper(Registry.CurrentUser);

        public static object GetValue(string keyName, string valueName, object defaultValue = default(object))
        {
            return Registry.GetValue(keyName, valueName, defaultValue);
        }

        public static void SetValue(string keyName, string valueName, object value)
        {
            Registry.SetValue(keyName, valueName, value);
        }

        public static IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            return new RegistryKeyWrapper(RegistryKey.OpenBaseKey(hKey, view));
        }
    }
}
