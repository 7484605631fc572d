/*
 * Checks how CEmail gets its alert settings. Values from the server replace the defaults. When no
 * server answers, the defaults stay in place and a log line says so. When the local
 * email_alerts.xml can't be deleted, that copy is read instead.
 */
using System.IO;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class AlertSettingsTests
    {
        readonly StandIns stand;

        public AlertSettingsTests(StandIns stand)
        {
            this.stand = stand;
        }

        [Fact]
        public void TheServerSettingsReplaceTheDefaults()
        {
            CEmail email = stand.NewService().getEmailInstance();
            Assert.Equal("http://127.0.0.1:18025/api/send", email.getEmailAlertsServerUrl());
            // The array holds frequency and max_time pairs for application update, firmware
            // update, drive full, temperature, SMART and life, in that order.
            Assert.Equal(new[] { 14, 2, 14, 2, 7, 0, 2, 0, 2, 0, 2, 0 }, new[] {
                email.m_application_update.frequency, email.m_application_update.max_time,
                email.m_firmware_update.frequency, email.m_firmware_update.max_time,
                email.m_drive_full.frequency, email.m_drive_full.max_time,
                email.m_temperature.frequency, email.m_temperature.max_time,
                email.m_smart.frequency, email.m_smart.max_time,
                email.m_life.frequency, email.m_life.max_time });
        }

        [Fact]
        public void WithNoServerTheDefaultsStay()
        {
            // Nothing answers at this URL, so the settings fetch fails.
            CEmail email = stand.NewService(serverUrl: "http://127.0.0.1:9/").getEmailInstance();
            Assert.Equal("https://mail.example/api/send", email.getEmailAlertsServerUrl());
            Assert.Equal(new[] { 7, 3, 30, 1 }, new[] {
                email.m_application_update.frequency, email.m_application_update.max_time,
                email.m_drive_full.frequency, email.m_life.frequency });
            Assert.Contains("Could not get Email Alerts Config from server. Using default values.", stand.EventLog());
        }

        [Fact]
        public void ALocalCopyThatCantBeDeletedIsReadInstead()
        {
            EvnoNor service = stand.NewService();
            string copy = service.getRegHelperInstance().GetOutputDirectory() + "email_alerts.xml";
            // The rewrite marks the local copy, so reading it shows up as /local/send in the URL.
            File.WriteAllText(copy, File.ReadAllText(copy).Replace("/api/send", "/local/send"));
            // chattr +i makes the file immutable, so deleting it fails. The finally block clears
            // the flag so that later runs can rewrite and remove it.
            StandIns.Run("chattr", "+i", copy);
            try
            {
                // init runs again on the same service, so it reads the settings with the copy
                // locked in place.
                service.getEmailInstance().init(service);
            }
            finally
            {
                StandIns.Run("chattr", "-i", copy);
            }
            Assert.Equal("http://127.0.0.1:18025/local/send", service.getEmailInstance().getEmailAlertsServerUrl());
            Assert.Contains("get Alert config delete file exception", stand.EventLog());
        }
    }
}
