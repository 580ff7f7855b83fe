/*
 * Runs the installer four times with different Name=Value arguments and reads back the settings
 * each run leaves, one install type per run.
 */
using System.Linq;
using Xunit;

namespace GarroRix.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallWritesTheSettingsOfEachInstallType()
        {
            RunningService.Install("KeyValue0=BASIC", "KeyValue3=7", "KeyValue7=1234", "KeyValue8=smtp.example.com", "KeyValue9=desk@example.com",
                "KeyValue10=secret", "KeyValue11=587", "KeyValue13=Board Room,Hall");
            // SSL true, Days 30 and Encrypted False appear though no argument sets them, and
            // Account is empty for a BASIC install.
            Assert.Equal("BASIC|7|1234|smtp.example.com|desk@example.com|secret|587|true|Board Room,Hall|30|False|",
                string.Join("|", new[] { "InstallType", "PropertyID", "PIN", "SMTP", "LogonUserName", "LogonPassword", "LogonPort", "SSL", "Rooms",
                    "Days", "Encrypted", "Account" }.Select(RunningService.Setting)));

            RunningService.Install("KeyValue0=EXCHANGE", "KeyValue1=hall@example.com", "KeyValue2=pw", "KeyValue4=14", "ExchangeManualOverride=1",
                "KeyValue13=Ignored");
            // Rooms is expected empty even though KeyValue13 was passed.
            Assert.Equal("EXCHANGE|hall@example.com|pw|14|1|", string.Join("|", new[] { "InstallType", "Account", "Password", "Days",
                "ManualOverride", "Rooms" }.Select(RunningService.Setting)));

            // DELPHI with KeyValue14=2 is expected to be stored as the NSS install type; the same
            // install without KeyValue14 stays DELPHI.
            RunningService.Install("KeyValue0=DELPHI", "KeyValue14=2", "KeyValue15=/srv/Events.nss");
            Assert.Equal("NSS", RunningService.Setting("InstallType"));
            Assert.Equal("/srv/Events.nss", RunningService.Setting("NSSFile"));
            RunningService.Install("KeyValue0=DELPHI", "KeyValue15=/srv/Events.nss");
            Assert.Equal("DELPHI", RunningService.Setting("InstallType"));
        }
    }
}
