/*
 * Checks that the service comes up both ways it can be started, answering on port 8091 and leaving
 * its files and static settings as expected. The first test runs GarroRix.exe under mono-service
 * and polls get_room_names until a reply comes. The other two start the service in this process
 * through RunningService.Start, then read DeviceStructure.xml, the ini settings, ModFunctions and
 * Settings1.Default. Each test reinstalls the BASIC setup first, so files from an earlier test do
 * not carry over. Tests in this assembly run one at a time, so only one service holds the port.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace GarroRix.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void MonoServiceRunsMainWhichStartsTheServiceOnce()
        {
            RunningService.InstallBasic();
            // The -l option below names this lock file, and the delete runs before the host
            // starts, so a lock left by an earlier run cannot block it.
            File.Delete("/tmp/garrorix-tests.lock");
            // UseShellExecute is false, so the host is this process's own child, which is what
            // lets HasExited, Kill and WaitForExit work on it below.
            Process host = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:/tmp/garrorix-tests.lock GarroRix.exe") { UseShellExecute = false });
            try
            {
                string reply = null;
                // Stops on the first reply, after 100 tries (about 20 seconds at 200 ms each), or
                // once the host has exited. In the last two cases reply stays null and the
                // Assert.Contains below fails.
                for (int attempt = 0; reply == null && attempt < 100 && !host.HasExited; attempt++)
                {
                    try
                    {
                        reply = RunningService.Post("<GARVATRO:get_room_names><GARVATRO:username>admin</GARVATRO:username></GARVATRO:get_room_names>");
                    }
                    catch (WebException)
                    {
                        // The listener is not up yet, so the request failed; wait and try again.
                        Thread.Sleep(200);
                    }
                }

                // These room names come only from KeyValue13 in InstallBasic, so seeing them shows
                // that Main read the installed settings and started the service.
                Assert.Contains("<GARVATRO:roomnames>Board Room,Hall</GARVATRO:roomnames>", reply);
            }
            finally
            {
                // Waiting for the exit after the kill frees port 8091 and the lock file before the
                // next test starts its own service.
                if (!host.HasExited)
                    host.Kill();
                host.WaitForExit();
            }
        }

        [Fact]
        public void StartMakesTheDeviceStructureReadsSettingsAndEncryptsPasswords()
        {
            RunningService.InstallBasic();
            using (RunningService.Start())
            {
                // No test step wrote DeviceStructure.xml, so Start made this file with a server
                // node of this name.
                Assert.Contains("<name>InfoZone Server</name>", File.ReadAllText(RunningService.Settings + "DeviceStructure.xml"));
                // Start encrypts the installed passwords, marks the ini as Encrypted, and the
                // LogonPassword decrypts back to the KeyValue10 value.
                Assert.Equal("True", RunningService.Setting("Encrypted"));
                ModFunctions.TextToDecrypt = RunningService.Setting("LogonPassword");
                ModFunctions.decrypt();
                Assert.Equal("secret", ModFunctions.decrypted);
                // For this input the decrypt step gives null instead of throwing.
                ModFunctions.TextToDecrypt = "AAAA";
                ModFunctions.decrypt();
                Assert.Null(ModFunctions.decrypted);
                // A 200-character input makes encrypt give null.
                ModFunctions.TextToEncrypt = new string('x', 200);
                ModFunctions.encrypt();
                Assert.Null(ModFunctions.encrypted);
                // Settings1.Default is static and shared with the in-process service, so this
                // reads what this Start chose; with no devices it is SWD001.
                Assert.Equal("SWD001", Settings1.Default.nextAvailableDeviceID);
            }
        }

        [Fact]
        public void StartLoadsAndSavesTheDeviceStructureAndTakesTheFirstFreeDeviceID()
        {
            RunningService.InstallBasic();
            // WriteDevices names these SWD001, SWD002 and SWD003. The rename below turns them into
            // SWD001, SWD003 and SWD004, so the lowest free ID is SWD002.
            RunningService.WriteDevices("Hall@1", "Board Room@1", "Hall@1");
            File.WriteAllText(RunningService.Settings + "DeviceStructure.xml",
                File.ReadAllText(RunningService.Settings + "DeviceStructure.xml").Replace("SWD002", "SWD004"));
            using (RunningService.Start())
            {
                string saved = File.ReadAllText(RunningService.Settings + "DeviceStructure.xml");
                // WriteDevices writes no XML declaration, so its presence shows Start saved the
                // file again after loading it.
                Assert.Contains("<?xml", saved);
                Assert.Contains("<deviceID>SWD004</deviceID>", saved);
                Assert.Equal("SWD002", Settings1.Default.nextAvailableDeviceID);
            }
        }
    }
}
