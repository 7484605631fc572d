/*
 * Runs the built executable under mono-service in its own folder, with its own registry, event log
 * and drive list. The seeded start checks the monitor's first pass and that SIGTERM ends the
 * process. The first pass fetches alert settings from the server, sends the update alert and scans
 * two drives. The unseeded start checks that a missing product key ends startup before any later
 * part is initialised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class ServiceStartTests
    {
        readonly StandIns stand;

        public ServiceStartTests(StandIns stand)
        {
            this.stand = stand;
        }

        /// <summary>Runs the built service under mono-service as its start command does.</summary>
        Process StartService(string root, bool seed)
        {
            string bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(Path.Combine(root, "eventlog"));
            // The executable and the native library sit side by side, so the library loads from
            // the executable's folder.
            foreach (string file in new[] { "EvnoNor.exe", "libSanMiddle.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bin, file));
            // The config is copied as EvnoNor.exe.config so that ConfigurationManager finds
            // server_url and server_folder.
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(bin, "EvnoNor.exe.config"));
            // Seeding writes the product key with install path, email and user id 1, subscribes
            // that email and offers version 2.1.0.
            if (seed)
            {
                StandIns.Run(Path.Combine(StandIns.Stubs, "seed_registry.sh"), Path.Combine(root, "registry"), root + "/install/", StandIns.Email, "1");
                stand.Subscribe(StandIns.Email);
                stand.Lista("config", "2.1.0");
            }
            // LANG sets the en-US culture that the template paths use. MONO_IOMAP makes path
            // lookups case-insensitive. The registry and event-log variables keep both under this
            // root. SANMIDDLE_DRIVES names the drive list.
            var environment = new Dictionary<string, string>
            {
                { "LANG", "en_US.UTF-8" },
                { "MONO_IOMAP", "all" },
                { "MONO_REGISTRY_PATH", Path.Combine(root, "registry") },
                { "MONO_EVENTLOG_TYPE", "local:" + Path.Combine(root, "eventlog") },
                { "SANMIDDLE_DRIVES", Path.Combine(StandIns.Stubs, "drives.txt") }
            };
            // --no-daemon keeps the service in this process, so its id and exit can be watched,
            // and the lock file is kept per root.
            return StandIns.Start("mono-service", environment, "--no-daemon", "-l:" + Path.Combine(root, "lock"), Path.Combine(bin, "EvnoNor.exe"));
        }

        [Fact]
        public void StartJoinsThePartsAndSigtermStopsTheService()
        {
            string root = Path.Combine(stand.Root, "started");
            Process service = StartService(root, true);
            try
            {
                // The monitor's first pass: the update alert goes out through the mail API named by
                // the server's settings, then the drives are scanned.
                StandIns.WaitFor(() => StandIns.EventLog(Path.Combine(root, "eventlog")).Contains("Number of supported device: 2"));
                // A local copy of the alert settings is left under the install folder's Resources.
                Assert.True(File.Exists(Path.Combine(root, "install/Resources/email_alerts.xml")));
                Assert.Contains("the new version is 2.1.0", Assert.Single(stand.Messages()).Body);
                Assert.DoesNotContain("Using default values", StandIns.EventLog(Path.Combine(root, "eventlog")));

                // On SIGTERM, mono-service stops the service, and the process must exit within 60
                // seconds.
                StandIns.Run("kill", "-TERM", service.Id.ToString());
                Assert.True(service.WaitForExit(60 * 1000));
            }
            finally
            {
                // The kill in finally makes sure a failed assertion never leaves the process
                // running.
                if (!service.HasExited)
                    service.Kill();
            }
        }

        [Fact]
        public void AMissingProductKeyStopsTheStart()
        {
            string root = Path.Combine(stand.Root, "no-key");
            // Without seeding there is no product key, so CRegHelper.Init fails.
            Process service = StartService(root, false);
            try
            {
                StandIns.WaitFor(() => StandIns.EventLog(Path.Combine(root, "eventlog")).Contains("CRegHelper Init: Failed - missing registry keys"));
                // initParts returns before CodeHelper is created, so no later part logs its init.
                Assert.DoesNotContain("CodeHelper init", StandIns.EventLog(Path.Combine(root, "eventlog")));
            }
            finally
            {
                service.Kill();
            }
        }
    }
}
