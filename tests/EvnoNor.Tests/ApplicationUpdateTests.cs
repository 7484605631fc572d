/*
 * Drives the monitor's application-update check against the version that the server lists. A newer
 * version sends one alert, raises the ea_app_update counter to 2 and stores that day under a key
 * per version. A same-day repeat, an older version or an equal version sends nothing more, and an
 * equal version resets the counter to 1.
 */
using System;
using System.IO;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class ApplicationUpdateTests
    {
        readonly StandIns stand;

        public ApplicationUpdateTests(StandIns stand)
        {
            this.stand = stand;
        }

        [Fact]
        public void ANewerVersionSendsOneAlertAndTheCounterLimitsRepeats()
        {
            EvnoNor service = stand.NewService();
            CMonitor monitor = StandIns.Field<CMonitor>(service, "m_monitor");
            CRegHelper reg = service.getRegHelperInstance();
            // The server now offers 2.1.0 under config, while the installed version is 2.0.0.
            stand.Lista("config", "2.1.0");

            StandIns.Call(monitor, "checkApplicationUpdate");
            Message message = Assert.Single(stand.Messages());
            Assert.Contains("you have 2.0.0, the new version is 2.1.0", message.Body);
            Assert.Equal(2, reg.GetIntValueKey("ea_app_update"));
            Assert.Equal(DateTime.Now.Date, reg.GetDateKey("ea_app_update_2.1.0").Date);

            // The same version checked again on the same day is held back by the per-version date
            // key.
            StandIns.Call(monitor, "checkApplicationUpdate");
            Assert.Single(stand.Messages());

            // Versions are compared part by part: 1.10.0 is older than 2.0.0.
            stand.Lista("config", "1.10.0");
            StandIns.Call(monitor, "checkApplicationUpdate");
            Assert.Single(stand.Messages());

            stand.Lista("config", "2.0.0");
            // With no newer version, the counter goes back to 1.
            StandIns.Call(monitor, "checkApplicationUpdate");
            Assert.Single(stand.Messages());
            Assert.Equal(1, reg.GetIntValueKey("ea_app_update"));
            // The offered version is put back because every test in the service collection shares
            // the same server folder.
            stand.Lista("config", "2.1.0");
        }

        [Fact]
        public void TheTestProjectReadsTheStageList()
        {
            EvnoNor service = stand.NewService();
            // A project id of DBTST makes the update part read the Stage list. init runs again
            // because the id is read there.
            service.getRegHelperInstance().SetValueKey("PROJECTID", "DBTST");
            service.getApplicationUpdateInstance().init(service);
            stand.Lista("Stage/config", "3.0.0");

            StandIns.Call(StandIns.Field<CMonitor>(service, "m_monitor"), "checkApplicationUpdate");
            Assert.Contains("the new version is 3.0.0", Assert.Single(stand.Messages()).Body);
        }
    }
}
