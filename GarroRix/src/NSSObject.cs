/*
 * Holds one event row for NSSFormatter, which pads these public fields in place, sorts them with
 * the comparers below and removes duplicates. Equals compares all ten fields, including the time
 * strings filled in during formatting. List.Contains uses the Equals(object) override, since the
 * class does not implement IEquatable. GetHashCode uses only GroupName, which stays consistent
 * with Equals because equal objects share that value.
 */
using System;
using System.Collections.Generic;

namespace GarroRix
{
    public class NSSObject
    {
        public string GroupName;
        public string Booking;
        public string Name;
        public string RoomAbbreviation;
        public string Room;
        public DateTime StartTime;
        public DateTime EndTime;
        public string StartTimeString;
        public string EndTimeString;
        public string Details;

        /// <summary>
        /// The time strings start empty and are filled from StartTime and EndTime later, during
        /// formatting.
        /// </summary>
        public NSSObject(string groupName, string booking, string name, string roomAbbreviation, string room, DateTime startTime, DateTime endTime, string details)
        {
            GroupName = groupName;
            Booking = booking;
            Name = name;
            RoomAbbreviation = roomAbbreviation;
            Room = room;
            StartTime = startTime;
            EndTime = endTime;
            Details = details;

            StartTimeString = string.Empty;
            EndTimeString = string.Empty;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Any object of another type becomes null here, so it is never equal.
            NSSObject nssObject = obj as NSSObject;
            if ((object)nssObject == null)
            {
                return false;
            }

            return (GroupName == nssObject.GroupName) && (Booking == nssObject.Booking) && (Name == nssObject.Name) && (RoomAbbreviation == nssObject.RoomAbbreviation)
                && (Room == nssObject.Room) && (StartTime == nssObject.StartTime) && (EndTime == nssObject.EndTime) && (Details == nssObject.Details)
                && (StartTimeString == nssObject.StartTimeString) && (EndTimeString == nssObject.EndTimeString);
        }

        /// <summary>
        /// Typed overload with the same rule as Equals(object); it is picked only when the
        /// argument's static type is NSSObject.
        /// </summary>
        public bool Equals(NSSObject nssObject)
        {
            // If parameter is null, return false.
            if ((object)nssObject == null)
            {
                return false;
            }

            // Return true if the fields match:
            return (GroupName == nssObject.GroupName) && (Booking == nssObject.Booking) && (Name == nssObject.Name) && (RoomAbbreviation == nssObject.RoomAbbreviation)
                && (Room == nssObject.Room) && (StartTime == nssObject.StartTime) && (EndTime == nssObject.EndTime) && (Details == nssObject.Details)
                && (StartTimeString == nssObject.StartTimeString) && (EndTimeString == nssObject.EndTimeString);
        }

        public override int GetHashCode()
        {
            // GroupName must be non-null whenever the object is hashed, for example as a
            // dictionary key.
            return GroupName.GetHashCode();
        }
    }

    /// <summary>
    /// NSS Event By Title
    /// </summary>
    public class NSSEventByTitle : Comparer<NSSObject>
    {
        public override int Compare(NSSObject x, NSSObject y)
        {
            // string.Compare is culture-sensitive and puts a null Booking before any string.
            return string.Compare(x.Booking, y.Booking);
        }
    }

    /// <summary>
    /// NSS Event By Time
    /// </summary>
    public class NSSEventByTime : Comparer<NSSObject>
    {
        public override int Compare(NSSObject x, NSSObject y)
        {
            // Compares ticks only, so a local time and a UTC time holding the same value are
            // treated as equal.
            return DateTime.Compare(x.StartTime, y.StartTime);
        }
    }

    /// <summary>
    /// NSS Event By Room
    /// </summary>
    public class NSSEventByRoom : Comparer<NSSObject>
    {
        public override int Compare(NSSObject x, NSSObject y)
        {
            // Orders rooms the same way the title comparer orders Booking: culture-sensitive, with
            // null first.
            return string.Compare(x.Room, y.Room);
        }
    }
}
