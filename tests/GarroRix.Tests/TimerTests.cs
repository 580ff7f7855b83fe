/*
 * Drives the service's timer work directly and checks its effects: routine device updates, the
 * file sync in DoNextExecution, writing and reading NSS files, and the wake schedule. Each test
 * lays out install files through RunningService helpers, then starts the service in a using block
 * and calls one timer method itself rather than waiting for the timer. Assertions read back the
 * settings, device, web and /tmp files and the captured mail. All setup is written before Start,
 * because the service and the tests share state only through these files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using DorraDex;
using Xunit;

namespace GarroRix.Tests
{
    /// <summary>
    /// The timer's work, called as the timer calls it.
    /// </summary>
    public class TimerTests
    {
        [Fact]
        public void RoutineDeviceUpdatesDropsExpiredEventsUpdatesDevicesWritesStatusAndNotifiesOverdueDevices()
        {
            RunningService.InstallBasic();
            RunningService.SetSetting("SSL", "false");
            RunningService.WriteDevices("Hall@1");
            // The device's own settings carry a notification address and interval; the last
            // assertion expects exactly one overdue mail from them.
            File.WriteAllText(RunningService.Devices + "SWD001/Settings.xml", "<GARVATRO:DoorCardSettings xmlns:GARVATRO=\"http://www.quasatixtechnology.com\">"
                + "<GARVATRO:NotificationAddress>ops@example.com</GARVATRO:NotificationAddress><GARVATRO:NotificationInterval>5</GARVATRO:NotificationInterval>"
                + "</GARVATRO:DoorCardSettings>");
            // The asserts expect this global file's content to replace the device's Settings.xml
            // and the web copy to be gone afterwards.
            File.WriteAllText(RunningService.Web + "data/DalvoRix/GlobalSettings.xml", "<global/>");
            // One event is a day past and one a day ahead; after the update only NEW should
            // remain, both in the saved file and in the device's RoomEvents.
            RunningService.SaveEvents(RunningService.Settings + "1.xml", RunningService.Event("Hall@1", DateTime.Now.AddDays(-1), "OLD"),
                RunningService.Event("Hall@1", DateTime.Now.AddDays(1), "NEW"));
            using (SmtpServer smtp = new SmtpServer())
            using (RunningService service = RunningService.Start())
            {
                service.routineDeviceUpdates();

                Assert.Equal("NEW", Assert.Single(RunningService.LoadEvents(RunningService.Settings + "1.xml")).EventID);
                Assert.Equal("NEW", Assert.Single(service.Device("SWD001").RoomEvents).EventID);
                string status = File.ReadAllText(RunningService.Web + "data/DeviceStatus.ini");
                // Total=1 matches the single device written above.
                Assert.Contains("Total=1", status);
                Assert.Contains("[SWD001]", status);
                Assert.Contains("RoomID=Hall@1", status);
                Assert.Equal("<global/>", File.ReadAllText(RunningService.Devices + "SWD001/Settings.xml"));
                Assert.False(File.Exists(RunningService.Web + "data/DalvoRix/GlobalSettings.xml"));
                Assert.Contains("Subject: Device SWD001 is overdue", Assert.Single(smtp.Messages()));
            }
        }

        [Fact]
        public void FileSyncAtSecondFiveCopiesCapturesDataSubroomsAndMergesCustomEvents()
        {
            RunningService.InstallBasic();
            RunningService.WriteDevices("Hall@1");
            File.WriteAllText(RunningService.Devices + "SWD001/SWD001.jpg", "jpeg");
            RunningService.SaveEvents(RunningService.Settings + "1.xml");
            // The settings copies are dated a day back, and the assertions expect the web-side
            // 1.xml and Subrooms.xml content to replace them.
            File.SetLastWriteTime(RunningService.Settings + "1.xml", DateTime.Now.AddDays(-1));
            File.SetLastWriteTime(RunningService.Settings + "Subrooms.xml", DateTime.Now.AddDays(-1));
            RunningService.SaveEvents(RunningService.Web + "data/1.xml", RunningService.Event("Hall@1", DateTime.Now.AddDays(1), "WEB"));
            File.WriteAllText(RunningService.Web + "data/DalvoRix/Subrooms.xml", "<subrooms><subroom><name>Grand Hall</name></subroom></subrooms>");
            // After the merge, 1.xml holds WEB then CUSTOM, and the custom file keeps only CUSTOM,
            // dropping the event two days old.
            RunningService.SaveEvents(RunningService.Settings + "1 CustomEvents.xml", RunningService.Event("Hall@1", DateTime.Now.AddDays(2), "CUSTOM"),
                RunningService.Event("Hall@1", DateTime.Now.AddDays(-2), "EXPIRED"));
            using (RunningService service = RunningService.Start())
            {
                // The private static intInterval is set to 4 by reflection before the private
                // DoNextExecution runs; the test name ties this run to second five.
                typeof(global::GarroRix.GarroRix).GetField("intInterval", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 4);
                service.Call("DoNextExecution");

                // The device image lands under TNImage in the web folder.
                Assert.Equal("jpeg", File.ReadAllText(RunningService.Web + "TNImage/SWD001.jpg"));
                Assert.Equal(new[] { "WEB", "CUSTOM" }, RunningService.LoadEvents(RunningService.Settings + "1.xml").Select(e => e.EventID));
                Assert.Contains("Grand Hall", File.ReadAllText(RunningService.Settings + "Subrooms.xml"));
                Assert.Equal("CUSTOM", Assert.Single(RunningService.LoadEvents(RunningService.Settings + "1 CustomEvents.xml")).EventID);
            }
        }

        [Fact]
        public void NssFileIsWrittenForBasicAtTheFrequency()
        {
            RunningService.InstallBasic();
            RunningService.SetSetting("Frequency", "0");
            RunningService.SetSetting("NSSFile", "/tmp/garrorix-tests-out.nss");
            RunningService.WriteDevices("Hall@1");
            // This event runs 23:00 to 23:59 today, while E2 is tomorrow, so only one NSS line is
            // expected.
            RoomEvent today = RunningService.Event("Hall@1", DateTime.Today.AddHours(23));
            today.EndDateTime = DateTime.Today.AddHours(23).AddMinutes(59);
            today.GroupName = "Acme";
            RunningService.SaveEvents(RunningService.Settings + "1.xml", today, RunningService.Event("Hall@1", DateTime.Today.AddDays(1), "E2"));
            using (RunningService service = RunningService.Start())
            {
                service.routineDeviceUpdates();

                // A fixed-width record: group name twice at 60 each, the title at 51, the room at
                // 40, start and end as 2300 and 2359, then 31 spaces, making 250 characters.
                Assert.Equal(new[] { "Acme".PadRight(60) + "Acme".PadRight(60) + "Talk E1".PadRight(51) + "Hall".PadRight(40) + "23002359" + new string(' ', 31) },
                    File.ReadAllLines("/tmp/garrorix-tests-out.nss"));
            }
        }

        [Fact]
        public void NssInstallReadsTheNssFileIntoRoomEventsAndSubrooms()
        {
            // KeyValue15 points at the NSS input file and KeyValue13 lists the rooms Hall and
            // Board Room.
            RunningService.Install("KeyValue0=DELPHI", "KeyValue14=2", "KeyValue15=/tmp/garrorix-tests-in.nss", "KeyValue3=1", "KeyValue13=Hall,Board Room");
            // Grand Hall breaks down into Hall@1 and Board Room@1.
            File.WriteAllText(RunningService.Settings + "Subrooms.xml", "<subrooms><subroom><name>Grand Hall</name>"
                + "<broken_down_room><roomid>Hall@1</roomid><name>Hall</name></broken_down_room>"
                + "<broken_down_room><roomid>Board Room@1</roomid><name>Board Room</name></broken_down_room></subroom></subrooms>");
            RoomEvent hall = RunningService.Event("Hall@1", DateTime.Today.AddHours(9));
            hall.GroupName = "Acme";
            hall.MeetingDisplayName = "Hall";
            hall.AgreedAttendance = 42;
            // With no room ID and the display name Grand Hall, this event should expand into one
            // event per broken-down room. Together with the Hall event, that gives the three IDs
            // Hall@1, Hall@1 and Board Room@1.
            RoomEvent grandHall = RunningService.Event("", DateTime.Today.AddHours(14), "E2");
            grandHall.MeetingDisplayName = "Grand Hall";
            RoomEventContainer nss = new RoomEventContainer();
            nss.Add(hall);
            nss.Add(grandHall);
            // Any earlier file at this fixed path is removed before SaveNSS writes these two
            // events.
            File.Delete("/tmp/garrorix-tests-in.nss");
            nss.SaveNSS("/tmp/garrorix-tests-in.nss");
            // No timer method is called; 1.xml is read straight after Start.
            using (RunningService.Start())
            {
                RoomEventContainer events = RunningService.LoadEvents(RunningService.Settings + "1.xml");

                Assert.Equal(new[] { "Hall@1", "Hall@1", "Board Room@1" }, events.Select(e => e.RoomID));
                Assert.Equal(new[] { "Hall", "Hall", "Board Room" }, events.Select(e => e.RoomName));
                Assert.Equal("Acme", events[0].GroupName);
                Assert.Equal(42, events[0].AgreedAttendance);
                Assert.Equal(DateTime.Today.AddHours(14), events[2].StartDateTime);
                // The two events split from Grand Hall must get different EventIDs.
                Assert.NotEqual(events[1].EventID, events[2].EventID);
            }
        }

        [Fact]
        public void WakeScheduleRunsTheOnAndOffScriptsForTheDevicesOfThisHour()
        {
            RunningService.InstallBasic();
            RunningService.WriteDevices("Hall@1", "Board Room@1");
            // The on time goes on the device with UID 100 and the off time on UID 101, both set to
            // the previous hour.
            string hour = (DateTime.Now.Hour - 1).ToString();
            string structure = RunningService.Settings + "DeviceStructure.xml";
            File.WriteAllText(structure, File.ReadAllText(structure).Replace("<UID>100</UID>", "<UID>100</UID><deviceOnTime>" + hour + "</deviceOnTime>")
                .Replace("<UID>101</UID>", "<UID>101</UID><deviceOffTime>" + hour + "</deviceOffTime>"));
            foreach (string state in new[] { "ON", "OFF" })
            {
                string script = RunningService.App + "/adb/Turn ALL DalvoRix Screens " + state + ".bat";
                File.WriteAllText(script, "#!/bin/sh\ncp '" + RunningService.App + "/adb/IPs.txt' /tmp/garrorix-tests-" + state + ".txt\n");
                Process.Start("chmod", "+x '" + script + "'").WaitForExit();
                File.Delete("/tmp/garrorix-tests-" + state + ".txt");
            }
            using (RunningService service = RunningService.Start())
            {
                service.CheckWakeDevices();

                Assert.Equal("10.0.0.1", File.ReadAllText("/tmp/garrorix-tests-ON.txt").Trim());
                Assert.Equal("10.0.0.2", File.ReadAllText("/tmp/garrorix-tests-OFF.txt").Trim());
            }
        }
    }
}
