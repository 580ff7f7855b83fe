/*
 * Holds a list of room events in memory and moves it between three forms. The first is an XML
 * format of RoomEvent elements, which Save writes and Load or LoadXML read back. The second is a
 * nested XML layout of Property, event and MeetingSpace elements, read by LoadDelphiXML. The third
 * is fixed-width text records, appended by SaveNSS. Each loader parses the whole input before
 * clearing the list and then refills it, so a malformed document leaves the old events in place,
 * while a bad value partway through leaves only the events read so far.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DorraDex
{
    /// <summary>
    /// Enumeration goes through RoomEventContainerEnum, which walks the same list this class holds.
    /// </summary>
    public class RoomEventContainer :IEnumerable<RoomEvent>
    {
        //IEnumerable<RoomEvent> Members
        //implementing IEnumerator<T> because we
        //have inherited IEnumerable<T>
        IEnumerator<RoomEvent> IEnumerable<RoomEvent>.GetEnumerator()
        {
            // The cast works because RoomEventContainerEnum implements IEnumerator<RoomEvent>.
            return (IEnumerator<RoomEvent>)GetEnumerator();
        }
        //IEnumerable Members
        //Implments IEnumerator because we have
        //inherited IEnumerable (non-generic)
        public System.Collections.IEnumerator GetEnumerator()
        {
            //Return the custom enumerator over the room events.
            return new RoomEventContainerEnum(this.roomEvents);
        }
        private List<RoomEvent> roomEvents = new List<RoomEvent>();

        /// <summary>
        /// Returns the live list, so changes made through it change this container.
        /// </summary>
        public List<RoomEvent> RoomEvents
        {
            get
            {
                return this.roomEvents;
            }
        }

        public int Count
        {
            get
            {
                return this.RoomEvents.Count;
            }
        }

        public RoomEvent this[int i]
        {
            get
            {
                return roomEvents[i];
            }
            set
            {
                roomEvents[i] = value;
            }
        }

        /// <summary>
        /// Returns the first event whose EventID equals the given one by exact, case-sensitive
        /// comparison, or null when none does.
        /// </summary>
        public RoomEvent FindByEventID(string eventID)
        {
            foreach (RoomEvent evnt in RoomEvents)
            {
                if (evnt.EventID == eventID)
                {
                    return evnt;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns each distinct RoomName once, in the order first seen; an empty container gives
        /// an empty list.
        /// </summary>
        public List<string> returnRoomNames()
        {
            List<string> roomNames = new List<string>();

            foreach (RoomEvent evnt in RoomEvents)
            {
                //the evnt.RoomName is a single 
                // instance of a room within the RoomEvents List. 
                // The room name is added to the list only if
                // it is not already there.
                bool found = false;
                foreach (string roomName in roomNames)
                {
                    if (roomName == evnt.RoomName)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    roomNames.Add(evnt.RoomName);
            }

            return roomNames;
        }

        /// <summary>
        /// Uses RoomEvent's own ordering; RoomEventController depends on this order when it
        /// compares two sets.
        /// </summary>
        public void Sort()
        {
            this.roomEvents.Sort();
        }

        public void Add(RoomEvent roomEvent)
        {
            this.roomEvents.Add(roomEvent);
        }

        /// <summary>
        /// Builds one RoomEvent per node from the node's child elements, matched by element name.
        /// Unknown names are ignored, and missing ones leave the event's defaults. Events are
        /// appended, so callers clear the list first.
        /// </summary>
        private void LoadRoomEvents(XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                XmlNodeList childList = node.ChildNodes;

                RoomEvent roomEvent = new RoomEvent();

                foreach (XmlNode nd in childList)
                {
                    switch (nd.Name)
                    {
                        case "PropertyID":
                            roomEvent.PropertyID = nd.InnerText;
                            break;

                        case "PropertyName":
                            roomEvent.PropertyName = nd.InnerText;
                            break;

                        case "EventID":
                            roomEvent.EventID = nd.InnerText;
                            break;

                        case "EventName":
                            roomEvent.EventName = nd.InnerText;
                            break;

                        case "EventLogo":
                            roomEvent.EventLogo = nd.InnerText;
                            break;

                        case "EventDisplayName":
                            roomEvent.EventDisplayName = nd.InnerText;
                            break;

                        case "GroupName":
                            roomEvent.GroupName = nd.InnerText;
                            break;

                        case "GroupID":
                            roomEvent.GroupID = nd.InnerText;
                            break;

                        case "StartDateTime":
                            // DateTime.Parse uses the current culture and throws FormatException
                            // on unreadable text; the "s" format that Save writes is read back
                            // here.
                            roomEvent.StartDateTime = DateTime.Parse(nd.InnerText);
                            break;

                        case "EndDateTime":
                            roomEvent.EndDateTime = DateTime.Parse(nd.InnerText);
                            break;

                        case "RoomID":
                            roomEvent.RoomID = nd.InnerText;
                            break;

                        case "RoomName":
                            roomEvent.RoomName = nd.InnerText;
                            break;

                        case "MeetingID":
                            roomEvent.MeetingID = nd.InnerText;
                            break;

                        case "MeetingName":
                            roomEvent.MeetingName = nd.InnerText;
                            break;

                        case "MeetingDisplayName":
                            roomEvent.MeetingDisplayName = nd.InnerText;
                            break;

                        case "AgreedAttendance":
                            // Convert.ToInt32 throws on text that is not a whole number, and an
                            // empty element also throws.
                            roomEvent.AgreedAttendance = Convert.ToInt32(nd.InnerText);
                            break;

                        case "ExpectedAttendance":
                            roomEvent.ExpectedAttendance = Convert.ToInt32(nd.InnerText);
                            break;

                        case "GuaranteedAttendance":
                            roomEvent.GuaranteedAttendance = Convert.ToInt32(nd.InnerText);
                            break;

                        case "SetAttendance":
                            roomEvent.SetAttendance = Convert.ToInt32(nd.InnerText);
                            break;

                        case "IsPostable":
                            // Any casing of "true", with surrounding white space, counts as true;
                            // any other text is false.
                            roomEvent.IsPostable = nd.InnerText.Trim().ToLower() == "true";
                            break;
                    }
                }

                roomEvents.Add(roomEvent);
            }
        }

        public void Load(string filename)
        {
            using (XmlReader reader = XmlReader.Create(filename))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                // Finds RoomEvent elements at any depth, not only directly under the root.
                XmlNodeList nodeList = doc.GetElementsByTagName("RoomEvent");

                // The list is cleared only after the file has parsed, so a file that is not
                // well-formed leaves the old events.
                roomEvents.Clear();
                LoadRoomEvents(nodeList);
                
                reader.Close();                   
            }
        }

        public void LoadXML(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNodeList nodeList = doc.GetElementsByTagName("RoomEvent");
            roomEvents.Clear();
            LoadRoomEvents(nodeList);
        }

        /// <summary>
        /// Reads a nested layout. Property elements carry propertyKey and propertyName, each of
        /// their children is an event element with eventKey, eventName and eventPostAs, and each
        /// event's children are Group and MeetingSpace elements. Every MeetingSpace becomes one
        /// RoomEvent. If any named attribute is missing, its lookup gives null and the read throws.
        /// </summary>
        public void LoadDelphiXML(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNodeList nodeList = doc.GetElementsByTagName("Property");

            roomEvents.Clear();

            string propertyKey = "";
            string propertyName = "";
            string eventKey = "";
            string eventName = "";

            // eventLogo is not read from the input, so every event gets this initial value.
            string eventLogo = "";
            string eventPostAs = "";

            // Declared outside the loops, so a Group's name and key apply to each following
            // MeetingSpace until the next Group, including in later events and properties.
            string groupName = "";
            string groupKey = "";

            foreach (XmlNode propertyNode in nodeList)
            {
                propertyKey = propertyNode.Attributes["propertyKey"].InnerText;
                propertyName = propertyNode.Attributes["propertyName"].InnerText;

                XmlNodeList eventList = propertyNode.ChildNodes; 
                foreach (XmlNode eventNode in eventList)
                {
                    eventKey = eventNode.Attributes["eventKey"].InnerText;
                    eventName = eventNode.Attributes["eventName"].InnerText;
                    eventPostAs = eventNode.Attributes["eventPostAs"].InnerText;
                    
                    XmlNodeList childList = eventNode.ChildNodes;
                    foreach (XmlNode nd in childList)
                    {
                        switch (nd.Name)
                        {
                            // A Group applies only to the MeetingSpace elements after it; those
                            // before it keep the earlier group's values.
                            case "Group":
                                groupName = nd.Attributes["name"].InnerText;
                                groupKey = nd.Attributes["key"].InnerText;
                                break;

                            case "MeetingSpace":
                                RoomEvent roomEvent = new RoomEvent();

                                roomEvent.PropertyID = propertyKey;
                                roomEvent.PropertyName = propertyName;
                                roomEvent.EventID = eventKey;
                                roomEvent.EventName = eventName;
                                roomEvent.EventLogo = eventLogo;
                                roomEvent.EventDisplayName = eventPostAs;
                                roomEvent.GroupName = groupName;
                                roomEvent.GroupID = groupKey;

                                roomEvent.StartDateTime = DateTime.Parse(nd.Attributes["startDateTime"].InnerText);
                                roomEvent.EndDateTime = DateTime.Parse(nd.Attributes["endDateTime"].InnerText);
                                roomEvent.RoomID = nd.Attributes["roomKey"].InnerText;
                                roomEvent.RoomName = nd.Attributes["roomName"].InnerText;
                                roomEvent.MeetingID = nd.Attributes["meetingKey"].InnerText;
                                roomEvent.MeetingName = nd.Attributes["meetingName"].InnerText;
                                roomEvent.MeetingDisplayName = nd.Attributes["meetingPostAs"].InnerText;
                                roomEvent.AgreedAttendance = Convert.ToInt32(nd.Attributes["agr_attend"].InnerText);
                                roomEvent.ExpectedAttendance = Convert.ToInt32(nd.Attributes["exp_attend"].InnerText);
                                roomEvent.GuaranteedAttendance = Convert.ToInt32(nd.Attributes["gtd_attend"].InnerText);
                                roomEvent.SetAttendance = Convert.ToInt32(nd.Attributes["set_attend"].InnerText);
                                roomEvent.IsPostable = nd.Attributes["isPostable"].InnerText.Trim().ToLower() == "true";

                                roomEvents.Add(roomEvent);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the RoomEvent format that Load reads, replacing the file. Text is escaped with
        /// HtmlEncode, so a null field becomes an empty element and reads back as an empty string.
        /// Characters above 159 are written as numeric references, which XML parsing turns back
        /// into characters.
        /// </summary>
        public void Save(string filename)
        {
            StringBuilder xml = new StringBuilder();

            xml.Append("<RoomEvents>");

            foreach (RoomEvent roomEvent in roomEvents)
            {
                xml.Append("<RoomEvent>");
                xml.Append("<PropertyID>" + HttpUtility.HtmlEncode(roomEvent.PropertyID) + "</PropertyID>");
                xml.Append("<PropertyName>" + HttpUtility.HtmlEncode(roomEvent.PropertyName) + "</PropertyName>");
                xml.Append("<EventID>" + HttpUtility.HtmlEncode(roomEvent.EventID) + "</EventID>");
                xml.Append("<EventName>" + HttpUtility.HtmlEncode(roomEvent.EventName) + "</EventName>");
                xml.Append("<EventLogo>" + HttpUtility.HtmlEncode(roomEvent.EventLogo) + "</EventLogo>");
                xml.Append("<EventDisplayName>" + HttpUtility.HtmlEncode(roomEvent.EventDisplayName) + "</EventDisplayName>");
                xml.Append("<GroupName>" + HttpUtility.HtmlEncode(roomEvent.GroupName) + "</GroupName>");
                xml.Append("<GroupID>" + HttpUtility.HtmlEncode(roomEvent.GroupID) + "</GroupID>");
                // The "s" format gives year-month-day, a T, then hours, minutes and seconds, with
                // no culture-dependent parts.
                xml.Append("<StartDateTime>" + HttpUtility.HtmlEncode(roomEvent.StartDateTime.ToString("s")) + "</StartDateTime>");
                xml.Append("<EndDateTime>" + HttpUtility.HtmlEncode(roomEvent.EndDateTime.ToString("s")) + "</EndDateTime>");
                xml.Append("<RoomID>" + HttpUtility.HtmlEncode(roomEvent.RoomID) + "</RoomID>");
                xml.Append("<RoomName>" + HttpUtility.HtmlEncode(roomEvent.RoomName) + "</RoomName>");
                xml.Append("<MeetingID>" + HttpUtility.HtmlEncode(roomEvent.MeetingID) + "</MeetingID>");
                xml.Append("<MeetingName>" + HttpUtility.HtmlEncode(roomEvent.MeetingName) + "</MeetingName>");
                xml.Append("<MeetingDisplayName>" + HttpUtility.HtmlEncode(roomEvent.MeetingDisplayName) + "</MeetingDisplayName>");
                xml.Append("<AgreedAttendance>" + roomEvent.AgreedAttendance.ToString() + "</AgreedAttendance>");
                xml.Append("<ExpectedAttendance>" + roomEvent.ExpectedAttendance.ToString() + "</ExpectedAttendance>");
                xml.Append("<GuaranteedAttendance>" + roomEvent.GuaranteedAttendance.ToString() + "</GuaranteedAttendance>");
                xml.Append("<SetAttendance>" + roomEvent.SetAttendance.ToString() + "</SetAttendance>");
                xml.Append("<IsPostable>" + (roomEvent.IsPostable ? "true" : "false") + "</IsPostable>");
                xml.Append("</RoomEvent>");
            }

            xml.Append("</RoomEvents>");

            // A StreamWriter given only a path writes UTF-8 and replaces any existing file.
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(filename))
            {
                writer.Write(xml);
            }
        }

        /// <summary>
        /// Cuts str to length characters or pads it on the right with spaces up to that length. For
        /// example, "Board" at 8 becomes "Board" plus three spaces, and "Conference" at 8 becomes
        /// "Conferen". str must not be null.
        /// </summary>
        private string FixedLengthString(string str, int length)
        {
            if (str.Length > length)
                return str.Substring(0, length);

            string returnStr = str;
            returnStr += new string(' ', length - returnStr.Length);
            return returnStr;
        }

        //For NSS Writing
        public void SaveNSS(string filename)
        {
            // Each record is 250 characters (60, 60, 40, 3 spaces, 8, 40, 4, 4, 20, 4 spaces and
            // 7), then a newline. GroupName fills both of the first two fields.
            StringBuilder line = new StringBuilder();

            foreach (RoomEvent roomEvent in roomEvents)
            {
                line.Append(FixedLengthString(roomEvent.GroupName, 60));
                line.Append(FixedLengthString(roomEvent.GroupName, 60));
                line.Append(FixedLengthString(roomEvent.EventDisplayName, 40));
                line.Append("   ");
                line.Append(FixedLengthString(roomEvent.MeetingName,8));
                line.Append(FixedLengthString(roomEvent.MeetingDisplayName,40));
                // "HHmm" gives 24-hour time, so 14:05 becomes "1405".
                line.Append(FixedLengthString(roomEvent.StartDateTime.ToString("HHmm"),4));
                line.Append(FixedLengthString(roomEvent.EndDateTime.ToString("HHmm"),4));
                line.Append(FixedLengthString(roomEvent.EventName, 20));
                line.Append("    ");
                line.Append(FixedLengthString(roomEvent.AgreedAttendance.ToString(),7));
                line.Append("\n");
            }

            // Opens the file in append mode with ASCII encoding, so records go after any existing
            // content and characters outside ASCII are written as '?'.
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(filename, true, Encoding.ASCII))
            {
                writer.Write(line);
            }
        }
    }
}
