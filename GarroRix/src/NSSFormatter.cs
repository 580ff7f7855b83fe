using System;
using System.Collections.Generic;

namespace GarroRix
{
    /// <summary>
    /// Enum that details the order of the events
    /// </summary>
    enum NSSEventSort
    {
        /// <summary>
        /// By Title of Event
        /// </summary>
        ByTitle,

        /// <summary>
        /// By Time of Event
        /// </summary>
        ByTime,

        /// <summary>
        /// By Room of Event
        /// </summary>
        ByRoom
    }

    /// <summary>
    /// This enum details the order of the string to display.
    /// </summary>
    enum NSSTitleFormat
    {
        /// <summary>
        /// Shows the booker/group first
        /// </summary>
        ByBooker, 

        /// <summary>
        /// Shows the room in the booker/group location
        /// </summary>
        ByRoom,

        /// <summary>
        /// Leaves the booker/group location blank
        /// </summary>
        Blank
    }

    /// <summary>
    /// NSS Formatter - This class handles formatting output in the proper NSS format.
    /// </summary>
    class NSSFormatter
    {
        /// <summary>
        /// The constructor keeps the caller's list itself. getOutput pads fields and re-sorts it in
        /// place, so the caller's objects change as well.
        /// </summary>
        private List<NSSObject> objects;
        private NSSEventSort eventSort;
        private NSSTitleFormat titleFormat;

        /// <summary>
        /// The format in which the events will be ordered in (can only be by Title, Time, Room).
        /// </summary>
        public NSSEventSort EventFormat
        {
            get
            {
                return eventSort;
            }
            set
            {
                eventSort = value;
            }
        }

        /// <summary>
        /// The method of how to display the title part of the message.
        /// </summary>
        public NSSTitleFormat TitleFormat
        {
            get
            {
                return titleFormat;
            }
            set
            {
                titleFormat = value;
            }
        }

        /// <summary>
        /// Format the fields to their NSS specific size.
        /// </summary>
        private void formatFields()
        {
            // For each of our words, format them to their fixed width, also, parse time, and etc.
            foreach(NSSObject obj in objects)
            {
                // Format the title first.
                switch(titleFormat)
                {
                    case NSSTitleFormat.ByRoom:
                        // Format by the room name
                        obj.Booking = Utility.nssPadLimit(obj.Room, 60);
                        break;
                    case NSSTitleFormat.Blank:
                        obj.Booking = Utility.nssPadLimit(string.Empty, 60);
                        break;
                    case NSSTitleFormat.ByBooker:
                    default:
                        // The booker is already in this location, only pad it.
                        obj.Booking = Utility.nssPadLimit(obj.Booking, 60);
                        break;
                }

                obj.GroupName = Utility.nssPadLimit(obj.GroupName, 60);
                obj.Name = Utility.nssPadLimit(obj.Name, 40);
                obj.RoomAbbreviation = Utility.nssPadLimit(obj.RoomAbbreviation, 11);
                obj.Room = Utility.nssPadLimit(obj.Room, 40);
                obj.StartTimeString = Utility.parseTime(obj.StartTime);
                obj.EndTimeString = Utility.parseTime(obj.EndTime);
                // Details is always blanked to 31 spaces, so the incoming details never reach the
                // output.
                obj.Details = Utility.nssPadLimit(string.Empty, 31);
            }
        }

        /// <summary>
        /// Format (and sort) the events.
        /// </summary>
        private void formatEvent()
        {
            // Sort by...
            switch(eventSort)
            {
                case NSSEventSort.ByTitle:
                    objects.Sort(new NSSEventByTitle());
                    break;
                case NSSEventSort.ByTime:
                    objects.Sort(new NSSEventByTime());
                    break;
                case NSSEventSort.ByRoom:
                default:
                    // An unknown sort value falls back to room order.
                    objects.Sort(new NSSEventByRoom());
                    break;
            }
        }

        /// <summary>
        /// Formats everything needed for NSS.
        /// </summary>
        private void formatAll()
        {
            // Padding happens before sorting, so comparisons see truncated values. Text that
            // differs only beyond a field's width sorts as equal.
            formatFields();
            formatEvent();
        }

        /// <summary>
        /// Get the output data.
        /// </summary>
        public List<string> getOutput()
        {
            // A null list, like an empty one, gives an empty result.
            if (objects == null)
                return new List<string>();

            List<string> pending = new List<string>();

            formatAll();

            List<NSSObject> noDuplicates = new List<NSSObject>();
            foreach (NSSObject obj in objects)
            {
                // Contains calls Equals, so only rows identical in every formatted field are
                // dropped. The first occurrence is kept and the sorted order is preserved.
                if (!noDuplicates.Contains(obj))
                    noDuplicates.Add(obj);
            }

            foreach(NSSObject obj in noDuplicates)
                pending.Add(obj.GroupName + obj.Booking + obj.Name + obj.RoomAbbreviation + obj.Room + obj.StartTimeString + obj.EndTimeString + obj.Details);

            return pending;
        }

        /// <summary>
        /// Standard construtor
        /// </summary>
        /// <param name="eventFormat">The format in which to present events in (ByTitle, ByTime, ByRoom)</param>
        /// <param name="titleFormat">How to present the title (ByBooker, ByRoom)</param>
        /// <param name="objs">List of objects to parse and transform</param>
        public NSSFormatter(NSSEventSort eventFormat, NSSTitleFormat titleFormat, List<NSSObject> objs)
        {
            objects = objs;
            eventSort = eventFormat;
            this.titleFormat = titleFormat;
        }
    }
}
