/*
 * Tests reading, writing and removing the instructor product's settings through its installation
 * info, and recording and blocking patches through the installation manager. Each test installs
 * the product inside a RegistryScope, so the keys it creates are deleted and the manager is
 * reloaded on dispose.
 */
using System;
using System.Collections.Generic;
using Lleap.Common.Abstractions;
using UnifiedTools;
using UnifiedTools_CS;
using Xunit;

namespace UnifiedTools.Tests
{
    public class ProductSettingsTests
    {
        /// <summary>
        /// The same Settings key in the three places a value can be read from: machine-wide,
        /// per-user and the 32-bit view under WOW6432Node.
        /// </summary>
        private const string MachineKey = @"HKEY_LOCAL_MACHINE\Software\Zalrevel Medical\Zalrevel Instructor Application\Settings";
        private const string UserKey = @"HKEY_CURRENT_USER\Software\Zalrevel Medical\Zalrevel Instructor Application\Settings";
        private const string Wow64Key = @"HKEY_LOCAL_MACHINE\Software\WOW6432Node\Zalrevel Medical\Zalrevel Instructor Application\Settings";

        private const InstallationManager.InstallationEnum Product = InstallationManager.InstallationEnum.InstructorApplication;

        [Fact]
        public void SettingsAreReadPerUserFirstThenMachineWideThenWow64()
        {
            using (var scope = new RegistryScope())
            {
                InstallationProductInfo info = scope.InstallInstructor();
                // These keys may be created outside the install step, so they are tracked for
                // deletion; Track records nothing if they already exist.
                scope.Track(UserKey);
                scope.Track(Wow64Key);

                info.SetProductRegistryEntry("Settings", "Color", "red");
                Assert.Equal("red", info.GetProductRegistryEntry("Settings", "Color"));

                // With the fourth argument true, the value is expected under the per-user key and
                // not under the machine-wide one, and reads return it.
                info.SetProductRegistryEntry("Settings", "Color", "blue", true);
                Assert.Equal("blue", info.GetProductRegistryEntry("Settings", "Color"));
                Assert.Null(RegistryAccessor.GetValue(MachineKey, "Color"));
                Assert.Equal("blue", RegistryAccessor.GetValue(UserKey, "Color"));

                // Written only under the WOW64 key, so reading it through the info shows the last
                // fallback.
                RegistryAccessor.SetValue(Wow64Key, "Size", "large");
                Assert.Equal("large", info.GetProductRegistryEntry("Settings", "Size"));
            }
        }

        [Fact]
        public void SettingsAndTheirKeysAreRemoved()
        {
            using (var scope = new RegistryScope())
            {
                InstallationProductInfo info = scope.InstallInstructor();
                scope.Track(UserKey);
                info.SetProductRegistryEntry("Settings", "Color", "red");
                info.SetProductRegistryEntry("Settings", "Size", "large");

                // Removing one value leaves its sibling and the Settings key itself in place.
                info.RemoveProductRegistryEntry("Settings", "Color");
                Assert.Null(info.GetProductRegistryEntry("Settings", "Color"));
                Assert.Equal("large", info.GetProductRegistryEntry("Settings", "Size"));
                Assert.Contains("Settings", info.GetProductRegistrySubKeys(), StringComparer.OrdinalIgnoreCase);

                info.SetProductRegistryEntry("Settings", "Size", "small", true);
                // Removing the key is expected to remove the per-user copy too: the value written
                // with true just before is gone.
                info.RemoveProductRegistryKey("Settings");
                Assert.DoesNotContain("Settings", info.GetProductRegistrySubKeys(), StringComparer.OrdinalIgnoreCase);
                Assert.Null(RegistryAccessor.GetValue(UserKey, "Size"));
            }
        }

        [Fact]
        public void PatchRecordsAreAddedAndRemoved()
        {
            using (var scope = new RegistryScope())
            {
                scope.InstallInstructor();

                InstallationManager.Instance.SetPatchAdded(Product, PatchProductInfo.PatchEnum.VCA);
                // Recorded patches come back as their enum names, here the single string "VCA".
                Assert.Equal(new List<string> { "VCA" }, InstallationManager.Instance.GetPatches(Product));

                InstallationManager.Instance.SetPatchRemoved(Product, PatchProductInfo.PatchEnum.VCA);
                Assert.Empty(InstallationManager.Instance.GetPatches(Product));
            }
        }

        [Fact]
        public void APatchIsBlockedAndUnblocked()
        {
            using (var scope = new RegistryScope())
            {
                scope.InstallInstructor();
                var blocked = new List<PatchProductInfo.PatchEnum> { PatchProductInfo.PatchEnum.MU };

                // MU is blocked under ELO_1_0. VCA was never listed, so it stays unblocked, and
                // the same call with false lifts the block on MU.
                InstallationManager.Instance.SetPatchBlocked(Product, PatchProductInfo.PatchEnum.ELO_1_0, blocked, true);
                Assert.True(InstallationManager.Instance.IsPatchBlocked(Product, PatchProductInfo.PatchEnum.MU));
                Assert.False(InstallationManager.Instance.IsPatchBlocked(Product, PatchProductInfo.PatchEnum.VCA));

                InstallationManager.Instance.SetPatchBlocked(Product, PatchProductInfo.PatchEnum.ELO_1_0, blocked, false);
                Assert.False(InstallationManager.Instance.IsPatchBlocked(Product, PatchProductInfo.PatchEnum.MU));
            }
        }
    }
}
