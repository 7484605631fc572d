/*
 * Stores and reads values under the product registry key, and checks how Init picks that key.
 * Values covered are strings, ints, bools, dates and the service status. Missing values and keys
 * are also covered, including reading another key's string value. Init prefers the plain Software
 * path to the Wow6432Node one. It fails and logs when the install path value is missing.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class RegHelperTests
    {
        readonly StandIns stand;

        public RegHelperTests(StandIns stand)
        {
            this.stand = stand;
        }

        [Fact]
        public void ValuesRoundTripThroughTheProductKey()
        {
            CRegHelper reg = stand.NewService().getRegHelperInstance();
            // The date has a local kind so that it can be compared as equal after the round trip.
            DateTime sent = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);

            Assert.True(reg.SetValueKey("text", "a value"));
            reg.SetIntValueKey("number", 42);
            Assert.True(reg.SetBoolValueKey("on", true));
            Assert.True(reg.SetBoolValueKey("off", false));
            reg.SetIntValueKey("two", 2);
            Assert.True(reg.SetDateKey("date", sent));
            reg.SetServiceStatus(4);

            Assert.Equal("a value", reg.GetValueKey("text"));
            Assert.Equal(42, reg.GetIntValueKey("number"));
            Assert.True(reg.GetBoolValueKey("on"));
            Assert.False(reg.GetBoolValueKey("off"));
            // An int of 2 does not read as true.
            Assert.False(reg.GetBoolValueKey("two"));
            Assert.Equal(sent, reg.GetDateKey("date"));
            // A date that was never stored reads as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, reg.GetDateKey("never"));
            Assert.Equal(4, reg.GetServiceStatus());

            using (RegistryKey other = Registry.LocalMachine.CreateSubKey(@"Software\Other Vendor\Tool"))
                other.SetValue("Path", "/opt/tool");
            Assert.Equal("/opt/tool", reg.GetStringValueKey(@"Software\Other Vendor\Tool", "Path"));
            // A key that does not exist gives an empty string, not null.
            Assert.Equal("", reg.GetStringValueKey(@"Software\Nobody", "Path"));
        }

        [Fact]
        public void InitTakesThePlainPathBeforeTheWow6432NodeOne()
        {
            EvnoNor service = stand.NewService();
            // A second install path goes under Wow6432Node, so both keys exist.
            using (RegistryKey wow = Registry.LocalMachine.CreateSubKey(@"Software\Wow6432Node\DALMEVIA\SSD Dashboard"))
                wow.SetValue("InstallPath", stand.Root + "/wow/");
            var reg = new CRegHelper();

            Assert.True(reg.Init(service));
            // With both keys present, the install directory still comes from the plain path.
            Assert.Equal(stand.Install, reg.GetInstallDirectory());

            using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", true))
                software.DeleteSubKeyTree("DALMEVIA");
            Assert.True(reg.Init(service));
            // With the plain key deleted, Init falls back to the Wow6432Node path.
            Assert.Equal(@"Software\Wow6432Node\DALMEVIA\SSD Dashboard", reg.RegProductPath);
            Assert.Equal(stand.Root + "/wow/", reg.GetInstallDirectory());

            using (RegistryKey wow = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\DALMEVIA\SSD Dashboard", true))
                wow.DeleteValue("InstallPath");
            // Init fails when the key exists but has no InstallPath value.
            Assert.False(reg.Init(service));
            Assert.Contains("CRegHelper Init: Failed - missing registry key for install folder", stand.EventLog());
            // The Wow6432Node tree is removed so that later tests in the collection see only the
            // plain key.
            using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", true))
                software.DeleteSubKeyTree("Wow6432Node");
        }
    }
}
