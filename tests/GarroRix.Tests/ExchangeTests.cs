using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DorraDex;
using Xunit;

namespace GarroRix.Tests
{
    /// <summary>
    /// The EXCHANGE install type against a mailbox folder of the Exchange stand-in.
    /// </summary>
    public class ExchangeTests
    {
        /// <summary>
        /// This fixed folder is wiped and rebuilt at the start of the test, so its files hold only
        /// what this run writes, and SentItems.xml starts absent.
        /// </summary>
        private const string Mailbox = "/tmp/garrorix-tests-mailbox/";

        /// <summary>
        /// Each appointment starts tomorrow at the given hour and lasts one hour, with two required
        /// attendees and one optional one; the asserts on A1 expect those counts back as agreed
        /// attendance 2 and expected attendance 3.
        /// </summary>
        private static XElement Appointment(string id, string location, int hour, bool isMeeting, string sensitivity)
        {
            DateTime start = DateTime.Today.AddDays(1).AddHours(hour);
            return new XElement("Appointment", new XAttribute("Id", id), new XAttribute("ICalUid", "U" + id), new XAttribute("Subject", "Review " + id),
                new XAttribute("Start", start), new XAttribute("End", start.AddHours(1)), new XAttribute("Location", location),
                new XAttribute("IsMeeting", isMeeting), new XAttribute("Sensitivity", sensitivity), new XAttribute("OrganizerName", "Ann"),
                new XAttribute("RequiredAttendees", "hall@example.com;bob@example.com"), new XAttribute("OptionalAttendees", "cy@example.com"));
        }

        [Fact]
        public void ExchangeInstallPullsMeetingsAndRoomsAndWritesDoorCardEventsAndHelpMailBack()
        {
            if (Directory.Exists(Mailbox))
                Directory.Delete(Mailbox, true);
            Directory.CreateDirectory(Mailbox);
            new XElement("RoomLists", new XElement("RoomList", new XAttribute("Name", "All"), new XAttribute("Address", "rooms@example.com"),
                new XElement("Room", new XAttribute("Name", "Hall"), new XAttribute("Address", "hall@example.com")),
                new XElement("Room", new XAttribute("Name", "Board Room"), new XAttribute("Address", "board@example.com")))).Save(Mailbox + "RoomLists.xml");
            new XElement("Calendar", Appointment("A1", "Hall", 9, true, "Normal"), Appointment("A2", "Board Room", 9, true, "Private"),
                Appointment("A3", "Hall", 13, false, "Normal")).Save(Mailbox + "Calendar.xml");
            RunningService.Install("KeyValue0=EXCHANGE", "KeyValue1=hall@example.com", "KeyValue2=pw", "KeyValue3=1", "KeyValue4=7",
                "KeyValue5=help@example.com", "ExchangeManualOverride=0");
            RunningService.SetSetting("URL", "file://" + Mailbox);
            RunningService.SetSetting("WriteToExchange", "True");
            using (RunningService.Start())
            {
                RoomEventContainer events = RunningService.LoadEvents(RunningService.Settings + "1.xml");
                // A3 is the one appointment stored with IsMeeting false, and the expected IDs
                // leave it out.
                Assert.Equal(new[] { "A1", "A2" }, events.Select(e => e.EventID));
                // The expected room IDs are the addresses that RoomLists.xml gives for each
                // appointment's Location name.
                Assert.Equal(new[] { "hall@example.com", "board@example.com" }, events.Select(e => e.RoomID));
                // A2 is stored with Sensitivity Private, and its display name is expected to be
                // Private Meeting rather than its subject.
                Assert.Equal(new[] { "Review A1", "Private Meeting" }, events.Select(e => e.EventDisplayName));
                Assert.Equal("Ann", events[0].GroupName);
                Assert.Equal(2, events[0].AgreedAttendance);
                Assert.Equal(3, events[0].ExpectedAttendance);
                // RoomLists.xml lists Hall first, yet the reply is expected to give the names
                // sorted and comma-joined.
                Assert.Contains("<GARVATRO:roomnames>Board Room,Hall</GARVATRO:roomnames>",
                    RunningService.Post("<GARVATRO:get_room_names><GARVATRO:username>admin</GARVATRO:username></GARVATRO:get_room_names>"));

                Assert.Contains("success", RunningService.Post("<GARVATRO:add_event_door_card><GARVATRO:name>Meeting</GARVATRO:name>"
                    + "<GARVATRO:roomid>board@example.com</GARVATRO:roomid><GARVATRO:roomname>Board Room</GARVATRO:roomname><GARVATRO:date>"
                    + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + "</GARVATRO:date><GARVATRO:starttime>15:00</GARVATRO:starttime>"
                    + "<GARVATRO:endtime>16:00</GARVATRO:endtime></GARVATRO:add_event_door_card>"));
                // AddToMailboxFile appends to the document root, so the booking just made is the
                // last Appointment element.
                XElement written = XDocument.Load(Mailbox + "Calendar.xml").Root.Elements().Last();
                Assert.Equal("Board Room", (string)written.Attribute("Location"));
                Assert.Equal(DateTime.Today.AddDays(1).AddHours(15), (DateTime)written.Attribute("Start"));
                Assert.Equal("board@example.com", (string)written.Attribute("RequiredAttendees"));

                Assert.Contains("success", RunningService.Post("<GARVATRO:request_help_door_card><GARVATRO:roomid>hall@example.com</GARVATRO:roomid>"
                    + "</GARVATRO:request_help_door_card>"));
                // Single also checks that exactly one message was sent, which holds because the
                // folder was rebuilt.
                XElement mail = XDocument.Load(Mailbox + "SentItems.xml").Root.Elements().Single();
                Assert.Equal("Request For Help From Hall", (string)mail.Attribute("Subject"));
                Assert.Equal("help@example.com", (string)mail.Attribute("To"));
            }
        }
    }
}
