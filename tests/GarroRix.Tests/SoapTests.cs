/*
 * Drives each SOAP operation end to end over HTTP against a service started in this process,
 * checking both the reply text and what the service leaves in its settings, event and device
 * files. Authenticate and Hash reproduce the door card's login. They store an encrypted password,
 * ask for a challenge, and build the SHA-256 hash that later requests carry. Requests sent with
 * the fixed hash "h" stand for a wrong hash. Each test reinstalls BASIC and may then change
 * settings or files before calling Start, because the service reads them at startup.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace GarroRix.Tests
{
    /// <summary>
    /// Each SOAP operation sent over HTTP to port 8091 as a door card sends it, to a BASIC
    /// install of property 1 with the rooms Board Room and Hall.
    /// </summary>
    public class SoapTests
    {
        /// <summary>
        /// Computed once when the class loads, in the date form the add_event request uses. It
        /// holds the day after the test run starts.
        /// </summary>
        private static readonly string Tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");

        /// <summary>
        /// Writes each byte with the given format, so "x2" gives lower-case and "X2" upper-case
        /// hex, two characters per byte; an MD5 hash gives 32 characters.
        /// </summary>
        private static string Hex(byte[] hash, string format)
        {
            StringBuilder hex = new StringBuilder();
            foreach (byte b in hash)
                hex.Append(b.ToString(format));
            return hex.ToString();
        }

        private static string Md5(string text)
        {
            // Hashes the ASCII bytes and writes them as lower-case hex, for example the
            // 32-character form of "pw" used in both hash recipes below.
            return Hex(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)), "x2");
        }

        /// <summary>
        /// Writes Userlogin.ini with the user admin and the password pw, as the web front-end
        /// does, and asks for a challenge as a door card does.
        /// </summary>
        private static string Authenticate()
        {
            // The service uses the same ModFunctions encryption, so the stored USERPWD decrypts to
            // pw on its side.
            ModFunctions.TextToEncrypt = "pw";
            ModFunctions.encrypt();
            File.WriteAllText(RunningService.Web + "data/Userlogin.ini", "USERNAME=admin\nUSERPWD=" + ModFunctions.encrypted + "\n");
            // ParseChallenge takes the challenge out of the reply, and the test requires 32
            // lower-case hex characters.
            string challenge = ModFunctions.ParseChallenge(RunningService.Post("<GARVATRO:authenticate><GARVATRO:username>admin</GARVATRO:username></GARVATRO:authenticate>"));
            Assert.Matches("^[0-9a-f]{32}$", challenge);
            return challenge;
        }

        /// <summary>
        /// The hash a door card sends with its other requests after authenticate.
        /// </summary>
        private static string Hash()
        {
            // The SHA-256 of the lower-case hex MD5 of pw followed by the challenge, as 64
            // lower-case hex characters. Each call asks for a fresh challenge. The tests then send
            // the same hash in several requests, and the service accepts it each time.
            return Hex(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(Md5("pw") + Authenticate())), "x2");
        }

        [Fact]
        public void AuthenticatePinAcceptsTheHashOfPasswordPinAndChallengeOnly()
        {
            RunningService.InstallBasic();
            using (RunningService.Start())
            {
                string challenge = Authenticate();
                // The PIN hash also takes the MD5 of the PIN between the password MD5 and the
                // challenge, and is written in upper-case hex. The same challenge serves both
                // requests below.
                Func<string, string> pinRequest = pin =>
                {
                    string hash = Hex(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(Md5("pw") + Md5(pin) + challenge)), "X2");
                    return RunningService.Post("<GARVATRO:authenticate_pin><GARVATRO:username>admin</GARVATRO:username><GARVATRO:hash>" + hash
                        + "</GARVATRO:hash><GARVATRO:deviceid>SWD001</GARVATRO:deviceid></GARVATRO:authenticate_pin>");
                };
                // 1234 is the PIN installed as KeyValue7; any other PIN, such as 4321, must fail.
                Assert.Contains("<GARVATRO:status>success</GARVATRO:status>", pinRequest("1234"));
                Assert.Contains("<GARVATRO:status>failure</GARVATRO:status>", pinRequest("4321"));
            }
        }

        /// <summary>
        /// An empty room asks for the room list. The default hash "h" is not one the service
        /// issued.
        /// </summary>
        private static string Register(string property, string room, string hash = "h")
        {
            return RunningService.Post("<GARVATRO:register_door_card><GARVATRO:username>admin</GARVATRO:username><GARVATRO:hash>" + hash + "</GARVATRO:hash>"
                + "<GARVATRO:address>10.0.0.9</GARVATRO:address><GARVATRO:propertyid>" + property + "</GARVATRO:propertyid><GARVATRO:roomid>"
                + room + "</GARVATRO:roomid></GARVATRO:register_door_card>");
        }

        [Fact]
        public void RegisterDoorCardListsRoomsThenRegistersDevicesInKnownRoomsOfThisProperty()
        {
            RunningService.InstallBasic();
            using (RunningService.Start())
            {
                // With no room given, the reply lists each room of property 1 in settings order,
                // with its ID formed as name@property.
                Assert.Contains("<GARVATRO:rooms><GARVATRO:room><GARVATRO:roomname>Board Room</GARVATRO:roomname><GARVATRO:roomID>Board Room@1</GARVATRO:roomID>"
                    + "</GARVATRO:room><GARVATRO:room><GARVATRO:roomname>Hall</GARVATRO:roomname>", Register("1", ""));
                // The service holds property 1 only, so property 2 has no rooms.
                Assert.Contains("<GARVATRO:rooms></GARVATRO:rooms>", Register("2", ""));

                string hash = Hash();
                // Each successful registration takes the next free ID, SWD001 then SWD002.
                Assert.Contains("<GARVATRO:status>success</GARVATRO:status><GARVATRO:deviceid>SWD001</GARVATRO:deviceid>", Register("1", "Hall@1", hash));
                Assert.Contains("<GARVATRO:deviceid>SWD002</GARVATRO:deviceid>", Register("1", "Board Room@1", hash));
                // Registration fails for a room missing from the settings, for another property,
                // and for a hash that is not valid.
                Assert.Contains("<GARVATRO:status>failure</GARVATRO:status>", Register("1", "Cellar@1", hash));
                Assert.Contains("<GARVATRO:status>failure</GARVATRO:status>", Register("2", "Hall@1", hash));
                Assert.Contains("<GARVATRO:status>failure</GARVATRO:status>", Register("1", "Hall@1"));

                string structure = File.ReadAllText(RunningService.Settings + "DeviceStructure.xml");
                // The saved entry holds deviceID, propertyID and roomID in this order.
                Assert.Matches("<deviceID>SWD001</deviceID>\\s*<propertyID>1</propertyID>\\s*<roomID>Hall@1</roomID>", structure);
                // None of the failed registrations used up an ID.
                Assert.DoesNotContain("SWD003", structure);
                // Each registered device gets its own folder under SWDevices.
                Assert.True(Directory.Exists(RunningService.Devices + "SWD002"));
            }
        }

        [Fact]
        public void RegisterDoorCardAddsTheDeviceUnderItsOwnDivisionWhateverItsPlaceOrCase()
        {
            RunningService.InstallBasic();
            // The setting is lower-case b, while the structure's divisions are A and B, with B
            // second. The expected parent is B, so the service must match the division regardless
            // of case and must not just take the first division.
            RunningService.SetSetting("PropertyID", "b");
            File.WriteAllText(RunningService.Settings + "DeviceStructure.xml", "<enterprise_network><levels><level><name>System</name></level></levels>"
                + "<subdivision><name>Server</name><server><address>127.0.0.1</address></server>"
                + "<subdivision><name>A</name><division><propertyID>A</propertyID></division></subdivision>"
                + "<subdivision><name>B</name><division><propertyID>B</propertyID></division></subdivision></subdivision></enterprise_network>");
            using (RunningService service = RunningService.Start())
            {
                Assert.Contains("<GARVATRO:deviceid>SWD001</GARVATRO:deviceid>", Register("b", "Hall@b", Hash()));

                // Device reads the private networkStructure through reflection, so this checks the
                // tree in memory, not the file.
                Assert.Equal("B", service.Device("SWD001").parent.Name);
            }
        }

        [Fact]
        public void RequestHelpMailsTheHelpDeskNamingTheRoom()
        {
            RunningService.InstallBasic();
            // With SSL off, the mail goes in plain SMTP to the local server that InstallBasic
            // names (KeyValue8, port KeyValue11).
            RunningService.SetSetting("SSL", "false");
            // The SMTP server must be listening before the request. Using blocks dispose in
            // reverse order, so the service stops before the server is killed.
            using (SmtpServer smtp = new SmtpServer())
            using (RunningService.Start())
            {
                Assert.Contains("<GARVATRO:status>success</GARVATRO:status>", RunningService.Post("<GARVATRO:request_help_door_card>"
                    + "<GARVATRO:username>admin</GARVATRO:username><GARVATRO:roomid>Hall@1</GARVATRO:roomid></GARVATRO:request_help_door_card>"));

                // Exactly one mail arrived in the maildir's new folder.
                string mail = Assert.Single(smtp.Messages());
                // The subject names the room by the part before the @, Hall, not Hall@1; the mail
                // also carries the help desk address from KeyValue5.
                Assert.Contains("Subject: Request For Help From Hall", mail);
                Assert.Contains("help@example.com", mail);
            }
        }

        /// <summary>
        /// Always sends the fixed hash "h", and the test below expects success with it. The room is
        /// Hall@1, on the date in Tomorrow.
        /// </summary>
        private static string AddEvent(string name, string start, string end)
        {
            return RunningService.Post("<GARVATRO:add_event_door_card><GARVATRO:username>admin</GARVATRO:username><GARVATRO:hash>h</GARVATRO:hash>"
                + "<GARVATRO:name>" + name + "</GARVATRO:name><GARVATRO:roomid>Hall@1</GARVATRO:roomid><GARVATRO:roomname>Hall</GARVATRO:roomname>"
                + "<GARVATRO:date>" + Tomorrow + "</GARVATRO:date><GARVATRO:starttime>" + start + "</GARVATRO:starttime><GARVATRO:endtime>" + end
                + "</GARVATRO:endtime></GARVATRO:add_event_door_card>");
        }

        [Fact]
        public void AddEventMergesTheEventIntoThePropertyFileAndRefusesAnOverlap()
        {
            RunningService.InstallBasic();
            // Starts property 1 with an empty events file for add_event to merge into.
            RunningService.SaveEvents(RunningService.Settings + "1.xml");
            using (RunningService.Start())
            {
                Assert.Contains("<GARVATRO:status>success</GARVATRO:status>", AddEvent("Meeting", "10:00", "11:00"));
                // 10:30 to 12:00 overlaps the 10:00 to 11:00 event already added, so it is
                // refused. The name Party is refused on its own, at a free time.
                Assert.Contains("<GARVATRO:status>Failure: The event time conflicts with another</GARVATRO:status>", AddEvent("Seminar", "10:30", "12:00"));
                Assert.Contains("<GARVATRO:status>Failure: The event name is not allowed</GARVATRO:status>", AddEvent("Party", "14:00", "15:00"));

                // Only the first event was stored, with the requested room and start, and the
                // group name shown.
                DorraDex.RoomEvent added = Assert.Single(RunningService.LoadEvents(RunningService.Settings + "1.xml"));
                Assert.Equal("Hall@1", added.RoomID);
                Assert.Equal(DateTime.Parse(Tomorrow + " 10:00"), added.StartDateTime);
                Assert.Equal("DalvoRix", added.GroupName);
            }
        }

        /// <summary>
        /// A uid of 0 with an empty timestamp is the first contact. The uid and timestamp from an
        /// earlier reply form a follow-up.
        /// </summary>
        private static string GetUpdate(string hash, string deviceID, int uid, string timestamp = "")
        {
            return RunningService.Post("<GARVATRO:get_update_door_card><GARVATRO:username>admin</GARVATRO:username><GARVATRO:hash>" + hash + "</GARVATRO:hash>"
                + "<GARVATRO:address>10.0.0.7</GARVATRO:address><GARVATRO:propertyid>1</GARVATRO:propertyid><GARVATRO:roomid>Hall@1</GARVATRO:roomid>"
                + "<GARVATRO:deviceid>" + deviceID + "</GARVATRO:deviceid><GARVATRO:uid>" + uid + "</GARVATRO:uid><GARVATRO:timestamp>" + timestamp
                + "</GARVATRO:timestamp></GARVATRO:get_update_door_card>");
        }

        [Fact]
        public void GetUpdateSendsSettingsAndTheRoomsEventsAndAssignsAUid()
        {
            RunningService.InstallBasic();
            RunningService.WriteDevices("Hall@1");
            DateTime start = DateTime.Today.AddDays(1).AddHours(9);
            // Both events fall at 09:00 tomorrow, but E1 is in Hall and E2 is in Board Room.
            RunningService.SaveEvents(RunningService.Settings + "1.xml", RunningService.Event("Hall@1", start, "E1"), RunningService.Event("Board Room@1", start, "E2"));
            using (RunningService.Start())
            {
                string hash = Hash();
                string reply = GetUpdate(hash, "SWD001", 0);

                // int.Parse throws if the reply has no assignuid element.
                int uid = int.Parse(Regex.Match(reply, "<GARVATRO:assignuid>(\\d+)</GARVATRO:assignuid>").Groups[1].Value);
                // The assigned UID is saved with the device in DeviceStructure.xml.
                Assert.Contains("<UID>" + uid + "</UID>", File.ReadAllText(RunningService.Settings + "DeviceStructure.xml"));
                Assert.Contains("<GARVATRO:Room>Meeting Room</GARVATRO:Room>", reply);
                Assert.Contains("<GARVATRO:EventID>E1</GARVATRO:EventID>", reply);
                // Only events for the device's own room are sent.
                Assert.DoesNotContain("<GARVATRO:EventID>E2</GARVATRO:EventID>", reply);
                // The first contact gets both configuration and events. A follow-up with the
                // assigned uid and the returned timestamp gets only Room Events.
                Assert.Contains("<GARVATRO:status>Configuration,Room Events</GARVATRO:status>", reply);
                string timestamp = Regex.Match(reply, "<GARVATRO:timestamp>(.*)</GARVATRO:timestamp>").Groups[1].Value;
                Assert.Contains("<GARVATRO:status>Room Events</GARVATRO:status>", GetUpdate(hash, "SWD001", uid, timestamp));
            }
        }

        [Fact]
        public void GetUpdateTellsAnUnknownUidOrDeviceToResetAndRefusesAWrongHash()
        {
            RunningService.InstallBasic();
            RunningService.WriteDevices("Hall@1");
            RunningService.SaveEvents(RunningService.Settings + "1.xml");
            using (RunningService.Start())
            {
                string hash = Hash();
                // WriteDevices gave SWD001 the UID 100, so UID 555 does not match it. SWD009 is
                // not in the structure at all; either case gets Reset.
                Assert.Contains("<GARVATRO:status>Reset</GARVATRO:status>", GetUpdate(hash, "SWD001", 555));
                Assert.Contains("<GARVATRO:status>Reset</GARVATRO:status>", GetUpdate(hash, "SWD009", 100));
                // The matching device and UID pair needs no reset.
                Assert.DoesNotContain("Reset", GetUpdate(hash, "SWD001", 100));
                // A wrong hash gets General Failure instead of a status.
                Assert.Contains("<GARVATRO:error_message>General Failure</GARVATRO:error_message>", GetUpdate("h", "SWD001", 100));
            }
        }

        [Fact]
        public void GetNetworkStructureAnswersTheDeviceTree()
        {
            RunningService.InstallBasic();
            RunningService.WriteDevices("Hall@1");
            using (RunningService.Start())
            {
                // Without the Singleline option, the dots in this pattern do not cross line
                // breaks, so these parts must sit on one line of the reply.
                Assert.Matches("<GARVATRO:network><enterprise_network>.*<deviceID>SWD001</deviceID>.*<roomid>Hall@1</roomid>",
                    RunningService.Post("<GARVATRO:get_network_structure/>"));
            }
        }

        /// <summary>
        /// Greedy capture of the list; it gives an empty string if the reply has no roomnames
        /// element.
        /// </summary>
        private static string RoomNames(string reply)
        {
            return Regex.Match(reply, "<GARVATRO:roomnames>(.*)</GARVATRO:roomnames>").Groups[1].Value;
        }

        [Fact]
        public void GetRoomNamesListsTheSettingsRoomsInOrder()
        {
            RunningService.InstallBasic();
            using (RunningService.Start())
            {
                Assert.Equal("Board Room,Hall", RoomNames(RunningService.Post("<GARVATRO:get_room_names><GARVATRO:username>admin</GARVATRO:username></GARVATRO:get_room_names>")));
            }
        }

        [Fact]
        public void EditRoomNamesRenamesARoomInTheSettings()
        {
            RunningService.InstallBasic();
            // Town Hall also contains Hall, so renaming Hall checks that only the whole name is
            // matched.
            RunningService.SetSetting("Rooms", "Board Room,Town Hall,Hall");
            using (RunningService.Start())
            {
                // The reply lists the names sorted. The setting keeps the renamed room in Hall's
                // old last position.
                Assert.Equal("Atrium,Board Room,Town Hall", RoomNames(RunningService.Post("<GARVATRO:edit_room_names><GARVATRO:room><GARVATRO:previousname>Hall</GARVATRO:previousname>"
                    + "<GARVATRO:newname>Atrium</GARVATRO:newname></GARVATRO:room></GARVATRO:edit_room_names>")));
                Assert.Equal("Board Room,Town Hall,Atrium", RunningService.Setting("Rooms"));
            }
        }

        [Fact]
        public void DeleteRoomNamesRemovesTheRoomAndItsComma()
        {
            RunningService.InstallBasic();
            // Hall is first here, so deleting it must also remove the comma after it and leave
            // Town Hall intact.
            RunningService.SetSetting("Rooms", "Hall,Board Room,Town Hall");
            using (RunningService.Start())
            {
                Assert.Equal("Board Room,Town Hall", RoomNames(RunningService.Post("<GARVATRO:delete_room_names><GARVATRO:room>Hall</GARVATRO:room></GARVATRO:delete_room_names>")));
                Assert.Equal("Board Room,Town Hall", RunningService.Setting("Rooms"));
            }
        }

        [Fact]
        public void AddRoomNamesAppendsTheRoom()
        {
            RunningService.InstallBasic();
            using (RunningService.Start())
            {
                // The new room is added at the end, after a comma, in both the reply and the
                // setting.
                Assert.Equal("Board Room,Hall,Lobby", RoomNames(RunningService.Post("<GARVATRO:add_room_names><GARVATRO:room>Lobby</GARVATRO:room></GARVATRO:add_room_names>")));
                Assert.Equal("Board Room,Hall,Lobby", RunningService.Setting("Rooms"));
            }
        }

        private static string FileContents(string name)
        {
            return RunningService.Post("<GARVATRO:get_file_contents><GARVATRO:filename>" + name + "</GARVATRO:filename></GARVATRO:get_file_contents>");
        }

        [Fact]
        public void GetFileContentsAnswersFilesInSettingsOnly()
        {
            RunningService.InstallBasic();
            // The first file is one folder above Settings; the second is inside it.
            File.WriteAllText(RunningService.App + "/secret.txt", "top secret");
            File.WriteAllText(RunningService.Settings + "notes.txt", "plain notes");
            using (RunningService.Start())
            {
                // Subrooms.xml is the file Install copied in; its contents come back in the reply.
                Assert.Contains("<subrooms></subrooms>", FileContents("Subrooms.xml"));
                Assert.Contains("<GARVATRO:strContents>plain notes</GARVATRO:strContents>", FileContents("notes.txt"));
                // A name that climbs out of Settings with ..\ must not return the contents of the
                // file above.
                Assert.DoesNotContain("top secret", FileContents("..\\secret.txt"));
            }
        }

        [Fact]
        public void DeleteDoorCardRemovesTheDeviceForItsUserEvenWithMarkupInItsName()
        {
            RunningService.InstallBasic();
            RunningService.WriteDevices("Hall@1", "Board Room@1");
            string structure = RunningService.Settings + "DeviceStructure.xml";
            // Gives SWD001's node a name holding an escaped ampersand; its deviceID stays SWD001.
            File.WriteAllText(structure, File.ReadAllText(structure).Replace("<name>SWD001</name>", "<name>A &amp; B</name>"));
            using (RunningService.Start())
            {
                // The escaped name survives the load and save that Start performs.
                Assert.Contains("<name>A &amp; B</name>", File.ReadAllText(structure));

                Func<string, string> delete = sent => RunningService.Post("<GARVATRO:delete_door_card><GARVATRO:username>admin</GARVATRO:username><GARVATRO:hash>"
                    + sent + "</GARVATRO:hash><GARVATRO:deviceid>SWD001</GARVATRO:deviceid></GARVATRO:delete_door_card>");
                string hash = Hash();
                // A wrong hash answers false and leaves the device in the file.
                Assert.Contains("<GARVATRO:status>false</GARVATRO:status>", delete("h"));
                Assert.Contains("SWD001", File.ReadAllText(structure));
                Assert.Contains("<GARVATRO:status>true</GARVATRO:status>", delete(hash));

                // The valid hash removes SWD001's entry and folder but keeps SWD002.
                Assert.DoesNotContain("SWD001", File.ReadAllText(structure));
                Assert.Contains("SWD002", File.ReadAllText(structure));
                Assert.False(Directory.Exists(RunningService.Devices + "SWD001"));
            }
        }

        [Fact]
        public void ServiceStatusAndControllerForItsUserAnswerWithTheServiceManagersError()
        {
            RunningService.InstallBasic();
            using (RunningService.Start())
            {
                // Building the text from NotImplementedException's default message keeps it equal
                // to whatever message this runtime uses.
                string notImplemented = "Failure: " + new NotImplementedException().Message;
                Assert.Contains(notImplemented, RunningService.Post("<GARVATRO:get_service_status/>"));
                Func<string, string> controller = sent => RunningService.Post("<GARVATRO:get_service_controller><GARVATRO:username>admin</GARVATRO:username><GARVATRO:hash>"
                    + sent + "</GARVATRO:hash><GARVATRO:command>start</GARVATRO:command></GARVATRO:get_service_controller>");
                string hash = Hash();
                // A wrong hash fails before the command is tried. With the valid hash, start fails
                // with the same NotImplementedException text.
                Assert.Contains("<GARVATRO:status>failure</GARVATRO:status>", controller("h"));
                Assert.Contains(notImplemented, controller(hash));
            }
        }
    }
}
