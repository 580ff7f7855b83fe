/*
 * Models one room booking as twenty settable fields and offers two separate tests of sameness:
 * CompareTo ranks events by room ID, then start, then end, and ignores every other field, while
 * IsEqual checks all twenty fields.
 */
namespace DorraDex
{
    using System;

    /// <summary>
    /// One booking of one room. Events sort by room, then start, then end, so two events at the
    /// same sort position are the same booking, whose content IsEqual compares.
    /// </summary>
    public class RoomEvent : IComparable<RoomEvent>
    {
        /// <summary>
        /// The text fields start as empty strings rather than null, so two bookings whose text
        /// fields were never set still match field for field in IsEqual.
        /// </summary>
        public string PropertyID { get; set; } = "";
        public string PropertyName { get; set; } = "";
        public string EventID { get; set; } = "";
        public string EventName { get; set; } = "";
        public string EventLogo { get; set; } = "";
        public string EventDisplayName { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string GroupID { get; set; } = "";
        public string RoomID { get; set; } = "";
        public string RoomName { get; set; } = "";
        public string MeetingID { get; set; } = "";
        public string MeetingName { get; set; } = "";
        public string MeetingDisplayName { get; set; } = "";
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public int AgreedAttendance { get; set; }
        public int ExpectedAttendance { get; set; }
        public int GuaranteedAttendance { get; set; }
        public int SetAttendance { get; set; }
        public bool IsPostable { get; set; }

        public int CompareTo(RoomEvent other)
        {
            // Ordinal comparison ranks by character code, so case matters and uppercase sorts
            // first: "Hall@1" comes before "hall@1", and "Board@1" before "Hall@1".
            int order = string.CompareOrdinal(RoomID, other.RoomID);
            if (order == 0)
                order = StartDateTime.CompareTo(other.StartDateTime);
            if (order == 0)
                order = EndDateTime.CompareTo(other.EndDateTime);
            return order;
        }

        public bool IsEqual(RoomEvent other)
        {
            // DateTime equality compares ticks only, so two times with the same clock value but a
            // different Kind count as equal here; strings are compared by value and
            // case-sensitively.
            return PropertyID == other.PropertyID && PropertyName == other.PropertyName
                && EventID == other.EventID && EventName == other.EventName && EventLogo == other.EventLogo
                && EventDisplayName == other.EventDisplayName && GroupName == other.GroupName
                && GroupID == other.GroupID && RoomID == other.RoomID && RoomName == other.RoomName
                && MeetingID == other.MeetingID && MeetingName == other.MeetingName
                && MeetingDisplayName == other.MeetingDisplayName && StartDateTime == other.StartDateTime
                && EndDateTime == other.EndDateTime && AgreedAttendance == other.AgreedAttendance
                && ExpectedAttendance == other.ExpectedAttendance && GuaranteedAttendance == other.GuaranteedAttendance
                && SetAttendance == other.SetAttendance && IsPostable == other.IsPostable;
        }
    }
}
