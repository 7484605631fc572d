/*
 * Feeds the monitor drive descriptions and runs its scan and per-drive checks as one monitor pass
 * does. Tests cover which drives the scan lists and how it flags them. They also cover the alerts
 * for low life, a nearly full drive, newer firmware, failing SMART attributes and high
 * temperature, and the cases at each limit that must send nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class DriveTests
    {
        /// <summary>
        /// Fields are volume type, total bytes and free bytes: 107374182400 is 100 GiB total and
        /// 53687091200 is 50 GiB free.
        /// </summary>
        const string Volume50 = "simple:107374182400:53687091200";
        /// <summary>
        /// Fields are id, name, threshold, flags, filtered and result, as the edge-case test's
        /// comment maps them.
        /// </summary>
        const string GoodSmart = "5:Reallocated Sectors Count:10:0x33:1:good";
        readonly StandIns stand;

        public DriveTests(StandIns stand)
        {
            this.stand = stand;
        }

        static string Drive(int port, string serial, string life = "97", string temperature = "40", string volumes = Volume50, string smart = GoodSmart, string newFirmware = "")
        {
            // The fields in order are device type 1, port, supported 1, serial, model, firmware
            // FW100, life, temperature, volumes, SMART and the newer firmware; an empty last field
            // means no newer firmware.
            return string.Join("|", "1", port, "1", serial, "Model " + serial, "FW100", life, temperature, volumes, smart, newFirmware);
        }

        /// <summary>Scans and checks each drive as the monitor's pass does; returns the messages.</summary>
        List<Message> Check(EvnoNor service, int passes = 1)
        {
            CMonitor monitor = StandIns.Field<CMonitor>(service, "m_monitor");
            // The scan has to come first, because it fills m_device_list.
            Assert.True((int)StandIns.Call(monitor, "ScanDevices") > 0);
            for (int pass = 0; pass < passes; pass++)
                for (int i = 0; i < monitor.m_device_list.Count; i++)
                {
                    // The drive is selected before each check because the per-drive calls answer
                    // for the drive selected last.
                    service.getSanMiddleInstance().SelectDevicebyDriveNum(monitor.m_device_list[i].dl.devType, monitor.m_device_list[i].dl.portId);
                    StandIns.Call(monitor, "CheckDevice", i);
                }
            return stand.Messages();
        }

        [Fact]
        public void TheScanListsSupportedDrivesWithRaidAndDuplicateFlags()
        {
            // Rows: SN-OFF is unsupported, SN-HW has device type 5, SN-SW has a mirror volume, and
            // two drives share the serial SN-TWIN.
            EvnoNor service = stand.NewService(string.Join("\n",
                "1|0|0|SN-OFF|Other|F1|90|30|" + Volume50 + "||",
                "5|1|1|SN-HW|Raid|F1|90|30|||",
                "1|2|1|SN-SW|Mirror|F1|90|30|simple:1000:500,mirror:2000:1000||",
                "1|3|1|SN-TWIN|Twin A|F1|90|30|unknown:1000:500," + Volume50 + "||",
                "1|4|1|SN-TWIN|Twin B|F1|90|30|" + Volume50 + "||"));
            CMonitor monitor = StandIns.Field<CMonitor>(service, "m_monitor");

            // Four of the five rows remain because the unsupported drive is left out.
            Assert.Equal(4, (int)StandIns.Call(monitor, "ScanDevices"));
            var drives = monitor.m_device_list;
            Assert.Equal(new[] { "SN-HW", "SN-SW", "SN-TWIN", "SN-TWIN" }, drives.Select(d => d.dl.idInfo.Serial_Num));
            Assert.Equal(new[] { true, false, false, false }, drives.Select(d => d.isHWRaid));
            Assert.Equal(new[] { false, true, false, false }, drives.Select(d => d.isSWRaid));
            // Both drives with the shared serial are flagged, not just the second one.
            Assert.Equal(new[] { false, false, true, true }, drives.Select(d => d.isDuplicate));
        }

        [Fact]
        public void LowLifeSendsOneAlertPerFrequency()
        {
            EvnoNor service = stand.NewService(Drive(0, "SN-LIFE", life: "3"));
            // Life 3 is under the 5 % limit. Two passes still give one message, since the second
            // falls inside the alert frequency.
            Message message = Assert.Single(Check(service, passes: 2));
            Assert.Contains("The drive Model SN-LIFE (serial SN-LIFE) on " + Environment.MachineName + " has 5 % or less", message.Body);
        }

        [Fact]
        public void ADriveNearFullSendsFreeAndTotalGigabytes()
        {
            EvnoNor service = stand.NewService(Drive(0, "SN-FULL", volumes: "simple:107374182400:4294967296"));
            Message message = Assert.Single(Check(service));
            // 4294967296 free bytes is 4 GiB and 107374182400 is 100 GiB, which shows as 4 GB free
            // of 100 GB.
            Assert.Contains("(serial SN-FULL) on " + Environment.MachineName + " is nearly full: 4 GB free of 100 GB", message.Body);
        }

        [Fact]
        public void ANewerFirmwareSendsOldAndNewVersion()
        {
            EvnoNor service = stand.NewService(Drive(0, "SN-FW", newFirmware: "FW200"));
            Message message = Assert.Single(Check(service));
            Assert.Contains("you have FW100, the new firmware is FW200", message.Body);
            // Sending the alert raised the firmware counter to 2.
            Assert.Equal(2, service.getRegHelperInstance().GetIntValueKey("ea_fw_update"));

            // Past max_time the counter stays where it is while the update is still offered.
            service.getRegHelperInstance().SetIntValueKey("ea_fw_update", 3);
            Assert.Single(Check(service));
            Assert.Equal(3, service.getRegHelperInstance().GetIntValueKey("ea_fw_update"));
        }

        [Fact]
        public void EachFailingSmartAttributeSendsItsOwnAlert()
        {
            EvnoNor service = stand.NewService(Drive(0, "SN-SMART", smart: "5:Reallocated Sectors Count:10:0x33:1:poor,197:Pending Sectors:5:0x01:1:poor"));
            var messages = Check(service);
            Assert.Equal(2, messages.Count);
            Assert.Contains("failing SMART attribute: Reallocated Sectors Count (id 5)", messages[0].Body);
            Assert.Contains("failing SMART attribute: Pending Sectors (id 197)", messages[1].Body);
        }

        [Fact]
        public void SeventyDegreesSendsATemperatureAlert()
        {
            EvnoNor service = stand.NewService(Drive(0, "SN-HOT", temperature: "75"));
            // 75 degrees is over the 70-degree limit.
            Message message = Assert.Single(Check(service));
            Assert.Contains("The drive Model SN-HOT (serial SN-HOT) on " + Environment.MachineName + " is running hot", message.Body);
        }

        [Fact]
        public void DrivesWithinTheLimitsSendNothing()
        {
            // The second drive sits on each limit: no life reading, under 1 GB of volumes, just
            // under 70 degrees, and SMART attributes that are not counted (not filtered, no
            // threshold, flag 0x01 unset, result good).
            EvnoNor service = stand.NewService(Drive(0, "SN-OK") + "\n" + Drive(1, "SN-EDGE", life: "0", temperature: "69.9",
                volumes: "simple:536870912:0", smart: "5:A:10:0x33:0:poor,9:B:0:0x33:1:poor,12:C:10:0x32:1:poor,187:D:10:0x33:1:good"));
            // The counter starts at 3, so the reset to 1 can be seen after the pass.
            service.getRegHelperInstance().SetIntValueKey("ea_fw_update", 3);
            Assert.Empty(Check(service));
            // No newer firmware sets the firmware counter back to 1.
            Assert.Equal(1, service.getRegHelperInstance().GetIntValueKey("ea_fw_update"));
        }
    }
}
