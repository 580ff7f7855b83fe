/*
 * Each test builds its data inline and checks exact results, so the expected values below double
 * as worked examples of the rules; the file tests write to fixed paths under /tmp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorraDex;
using Xunit;

namespace GarroRix.Tests
{
    /// <summary>
    /// The rules the jobs rest on: DorraDex's event files and change detection, the NSS
    /// formatter and the device ID sequence.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Two properties with three MeetingSpace elements, so three events; the second event has
        /// no Group element, and both Hall rooms share a name but differ in roomKey.
        /// </summary>
        private const string Delphi = "<Properties><Property propertyKey=\"1\" propertyName=\"North\">"
            + "<event eventKey=\"E1\" eventName=\"Sales Summit\" eventPostAs=\"Summit\"><Group name=\"Acme\" key=\"G1\"/>"
            + "<MeetingSpace startDateTime=\"2026-12-14T09:00:00\" endDateTime=\"2026-12-14T10:30:00\" roomKey=\"Hall@1\" roomName=\"Hall\" meetingKey=\"M1\""
            + " meetingName=\"Opening\" meetingPostAs=\"Opening Talk\" agr_attend=\"40\" exp_attend=\"45\" gtd_attend=\"38\" set_attend=\"50\" isPostable=\"true\"/></event>"
            + "<event eventKey=\"E2\" eventName=\"Panel\" eventPostAs=\"Panel\">"
            + "<MeetingSpace startDateTime=\"2026-12-14T11:00:00\" endDateTime=\"2026-12-14T12:00:00\" roomKey=\"Board@1\" roomName=\"Board Room\" meetingKey=\"M2\""
            + " meetingName=\"Q&amp;A\" meetingPostAs=\"Q&amp;A\" agr_attend=\"12\" exp_attend=\"12\" gtd_attend=\"10\" set_attend=\"14\" isPostable=\"false\"/></event></Property>"
            + "<Property propertyKey=\"2\" propertyName=\"South\"><event eventKey=\"E3\" eventName=\"Gala\" eventPostAs=\"Gala\"><Group name=\"Zeta\" key=\"G2\"/>"
            + "<MeetingSpace startDateTime=\"2026-12-14T18:00:00\" endDateTime=\"2026-12-14T22:00:00\" roomKey=\"Hall@2\" roomName=\"Hall\" meetingKey=\"M3\""
            + " meetingName=\"Dinner\" meetingPostAs=\"Dinner\" agr_attend=\"200\" exp_attend=\"210\" gtd_attend=\"190\" set_attend=\"220\" isPostable=\"true\"/>"
            + "</event></Property></Properties>";

        [Fact]
        public void EventsFileRoundTripKeepsEveryPropertyAndMarkup()
        {
            RoomEvent roomEvent = RunningService.Event("Hall@1", new DateTime(2026, 12, 14, 9, 30, 0));
            // Ampersand, angle brackets, quotes and a non-ASCII letter test that the events file
            // escapes and restores text; IsEqual then checks that all twenty fields survive.
            roomEvent.EventName = "Fish & Chips <Café>";
            roomEvent.GroupName = "\"Acme\"";
            roomEvent.MeetingName = "Opening";
            roomEvent.AgreedAttendance = 40;
            roomEvent.ExpectedAttendance = 45;
            roomEvent.GuaranteedAttendance = 38;
            roomEvent.SetAttendance = 50;
            roomEvent.IsPostable = true;
            RunningService.SaveEvents("/tmp/garrorix-tests-events.xml", roomEvent);

            RoomEvent read = Assert.Single(RunningService.LoadEvents("/tmp/garrorix-tests-events.xml"));

            Assert.Equal(40, read.AgreedAttendance);
            Assert.True(read.IsEqual(roomEvent));
        }

        [Fact]
        public void DelphiXmlGivesOneEventPerMeetingSpaceAndNssWritesFixedWidthLines()
        {
            RoomEventContainer events = new RoomEventContainer();
            events.LoadDelphiXML(Delphi);

            // Two rooms are named Hall, at different properties, yet the expected list holds Hall
            // once and keeps first-seen order.
            Assert.Equal(new[] { "Hall", "Board Room" }, events.returnRoomNames());
            // The second event has no Group, and the expected list gives it Acme, the group of the
            // event before it.
            Assert.Equal(new[] { "Acme", "Acme", "Zeta" }, events.Select(e => e.GroupName));
            Assert.Equal("Opening Talk", events[0].MeetingDisplayName);
            Assert.Equal(12, events[1].AgreedAttendance);
            Assert.False(events[1].IsPostable);
            Assert.Equal("2", events[2].PropertyID);

            // The file is deleted first because the two saves are expected to append: three events
            // written twice give six lines.
            File.Delete("/tmp/garrorix-tests.nss");
            events.SaveNSS("/tmp/garrorix-tests.nss");
            events.SaveNSS("/tmp/garrorix-tests.nss");
            string[] lines = File.ReadAllLines("/tmp/garrorix-tests.nss");
            Assert.Equal(6, lines.Length);
            Assert.All(lines, line => Assert.Equal(250, line.Length));
            // Column widths are 60 + 60 + 43 + 48 + 8 + 24 + 7 = 250, holding the group name
            // twice, the event display name, the meeting name and display name, start and end as
            // HHmm, the event name and the agreed attendance.
            Assert.Equal("Acme".PadRight(60) + "Acme".PadRight(60) + "Summit".PadRight(43) + "Opening Opening Talk".PadRight(48) + "09001030"
                + "Sales Summit".PadRight(24) + "40     ", lines[0]);
        }

        [Fact]
        public void ControllerReportsRoomsWhoseBookingsWereAddedChangedOrRemoved()
        {
            DateTime nine = new DateTime(2026, 12, 14, 9, 0, 0);
            RoomEventController controller = new RoomEventController();
            RoomEventContainer first = new RoomEventContainer();
            first.Add(RunningService.Event("Hall@1", nine, "A"));
            first.Add(RunningService.Event("Board@1", nine, "B"));
            first.Add(RunningService.Event("Lobby@1", nine, "C"));
            // After the first update, rooms seen for the first time count as updated.
            controller.UpdateEvents(first);
            Assert.True(controller.IsUpdated("Hall@1") && controller.IsUpdated("Board@1"));

            RoomEventContainer second = new RoomEventContainer();
            second.Add(RunningService.Event("Lobby@1", nine, "C"));
            RoomEvent renamed = RunningService.Event("Hall@1", nine, "A");
            renamed.EventDisplayName = "Renamed";
            second.Add(renamed);
            second.Add(RunningService.Event("Attic@1", nine, "D"));
            controller.UpdateEvents(second);

            // Compared with the first set, Hall changed its display name, Board was removed, Attic
            // is new and Lobby is unchanged, so only Lobby is not updated.
            Assert.True(controller.IsUpdated("Hall@1"));
            Assert.True(controller.IsUpdated("Board@1"));
            Assert.True(controller.IsUpdated("Attic@1"));
            Assert.False(controller.IsUpdated("Lobby@1"));
        }

        [Fact]
        public void GetEventsMatchesRoomAtPropertyLooselyAndOtherIdsExactly()
        {
            DateTime nine = new DateTime(2026, 12, 14, 9, 0, 0);
            RoomEventContainer events = new RoomEventContainer();
            events.Add(RunningService.Event("Hall@1", nine, "A"));
            events.Add(RunningService.Event("Small Hall@1", nine, "B"));
            RoomEvent otherProperty = RunningService.Event("Hall@2", nine, "C");
            otherProperty.PropertyID = "2";
            events.Add(otherProperty);
            events.Add(RunningService.Event("Atrium", nine, "D"));
            RoomEvent noRoomID = RunningService.Event("", nine, "E");
            noRoomID.RoomName = "Lobby";
            events.Add(noRoomID);
            RoomEventController controller = new RoomEventController();
            controller.UpdateEvents(events);

            // Hall@1 is expected to match Small Hall@1 as well but not Hall@2 at property 2;
            // Atrium has no @ and matches only itself; the event with an empty room ID is found
            // through its room name Lobby.
            Assert.Equal(new[] { "A", "B" }, controller.GetEvents(new List<string> { "Hall@1" }).Select(e => e.EventID).OrderBy(id => id));
            Assert.Equal(new[] { "D" }, controller.GetEvents(new List<string> { "Atrium" }).Select(e => e.EventID));
            Assert.Equal(new[] { "E" }, controller.GetEvents(new List<string> { "Lobby@1" }).Select(e => e.EventID));
        }

        private static List<NSSObject> Bookings()
        {
            DateTime today = DateTime.Today;
            // The two Acme bookings are identical, so each output is expected to hold three lines.
            return new List<NSSObject>
            {
                new NSSObject("Zeta", "Zeta", "Gala", "", "Atrium", today.AddHours(18), today.AddHours(22), "details"),
                new NSSObject("Acme", "Acme", "Summit", "", "Hall", today.AddHours(9), today.AddHours(10), ""),
                new NSSObject("Acme", "Acme", "Summit", "", "Hall", today.AddHours(9), today.AddHours(10), ""),
                new NSSObject("Mid", "Mid", "Panel", "", "Board Room", today.AddHours(11), today.AddHours(12), "")
            };
        }

        [Fact]
        public void NssFormatterSortsDropsDuplicatesAndFormatsTheTitle()
        {
            // Each call builds a new formatter from a fresh list.
            Func<NSSEventSort, NSSTitleFormat, IEnumerable<string>> output = (sort, title) => new NSSFormatter(sort, title, Bookings()).getOutput();

            // Characters 60 to 119 hold the title, here the booker name, and characters 211 to 214
            // hold the start time as HHmm.
            Assert.Equal(new[] { "Acme", "Mid", "Zeta" }, output(NSSEventSort.ByTitle, NSSTitleFormat.ByBooker).Select(line => line.Substring(60, 60).Trim()));
            Assert.Equal(new[] { "0900", "1100", "1800" }, output(NSSEventSort.ByTime, NSSTitleFormat.ByBooker).Select(line => line.Substring(211, 4)));
            // With the ByRoom title the room name fills the title field, and ByRoom sorting orders
            // the rooms alphabetically.
            Assert.Equal(new[] { "Atrium", "Board Room", "Hall" }, output(NSSEventSort.ByRoom, NSSTitleFormat.ByRoom).Select(line => line.Substring(60, 60).Trim()));
            Assert.All(output(NSSEventSort.ByRoom, NSSTitleFormat.Blank), line =>
            {
                Assert.Equal(250, line.Length);
                // With a Blank title the title field is all spaces, and the 31 characters from 219
                // to the end are blank for these bookings.
                Assert.Equal(new string(' ', 60), line.Substring(60, 60));
                Assert.Equal(new string(' ', 31), line.Substring(219));
            });
        }

        [Fact]
        public void NextAvailableIdTakesTheBaseOrTheFirstGap()
        {
            // The base is 1: an empty list gives 1, {2, 3} gives the gap at 1, {1, 2, 4} gives the
            // gap at 3, and {1, 2, 3} gives 4, one past the end.
            Assert.Equal(1, Utility.getNextAvailableId(new List<int>()));
            Assert.Equal(1, Utility.getNextAvailableId(new List<int> { 2, 3 }));
            Assert.Equal(3, Utility.getNextAvailableId(new List<int> { 1, 2, 4 }));
            Assert.Equal(4, Utility.getNextAvailableId(new List<int> { 1, 2, 3 }));
        }
    }
}
