/*
 * Keeps the latest sorted set of room events and, each time a new set arrives, records which room
 * IDs changed. UpdateEvents supplies the events. GetEvents then filters them by room ID, and
 * IsUpdated reports whether a room was touched by the last update.
 */
namespace DorraDex
{
    using System;
    using System.Collections.Generic;

    public class RoomEventController
    {
        private RoomEventContainer currentRoomEvents = new RoomEventContainer();
        /// <summary>
        /// Room IDs touched by the last UpdateEvents call; emptied at its start.
        /// </summary>
        private HashSet<string> updatedRoomIDs = new HashSet<string>();


        public bool IsUpdated(string roomID)
        {
            return updatedRoomIDs.Contains(roomID);
        }

        public RoomEventContainer GetEvents(System.Collections.Generic.List<string> roomIDs)
        {
            RoomEventContainer returnEvents = new RoomEventContainer();


            string[] roomParts;

            foreach (RoomEvent ev in currentRoomEvents)
            {
                // A missing RoomID is filled in on the stored event itself as RoomName@PropertyID,
                // so later calls see the filled value.
                if (string.IsNullOrEmpty(ev.RoomID))
                {
                    ev.RoomID = ev.RoomName + "@" + ev.PropertyID;
                }


                foreach (string roomID in roomIDs)
                {
                    // An ID with exactly one '@' matches by part: RoomID must contain the text
                    // before it, and PropertyID must equal the text after it, so "Hall@P1" matches
                    // RoomID "Hall B@P1". Any other ID must equal RoomID exactly. An event that
                    // matches several IDs is added once per match.
                    roomParts = roomID.Split('@');
                    if (roomParts.Length != 2)
                    {
                        if (ev.RoomID == roomID)
                        {
                            returnEvents.Add(ev);
                        }
                    }
                    else if (ev.RoomID.Contains(roomParts[0]) && ev.PropertyID == roomParts[1])
                    {
                        returnEvents.Add(ev);
                    }
                }
            }

            return returnEvents;
        }

        public void UpdateEvents(RoomEventContainer container)
        {
            //check if we need to alert to changes by 
            // going thought the lists.  Since they're sorted
            // we can walk them singly through them.
            //first sort new roomevents list.
            container.Sort();

            // This merge walk needs both lists sorted; the stored list was sorted when it was
            // passed in. Example: old [A in room1, B in room2], new [B]. A sorts first, so room1
            // is recorded; the Bs then compare equal and IsEqual, so nothing more is added.
            int i = 0;
            int j = 0;

            updatedRoomIDs.Clear();
            // walking through all the elements of both lists in sorted order
            // as we can.
            while(true)
            {
                RoomEvent currentEv = null;
                RoomEvent nextEv = null;

                if (i < currentRoomEvents.Count)
                    currentEv = currentRoomEvents[i];

                if (j < container.Count)
                    nextEv = container[j];

                if (currentEv == null && nextEv == null)
                    break;

                if (currentEv == null)
                {
                    updatedRoomIDs.Add(nextEv.RoomID);
                    j++;
                    continue;
                }

                if (nextEv == null)
                {
                    updatedRoomIDs.Add(currentEv.RoomID);
                    i++;
                    continue;
                }

                int sortOrder = currentEv.CompareTo(nextEv);
                // current roomevent comes before next
                if (sortOrder < 0)
                {
                    updatedRoomIDs.Add(currentEv.RoomID);
                    i++;
                    continue;
                }

                if (sortOrder > 0)
                {
                    updatedRoomIDs.Add(nextEv.RoomID);
                    j++;
                    continue;
                }

                // When both events hold the same sort position but differ, the old event's RoomID
                // is recorded.
                if (!currentEv.IsEqual(nextEv))
                {
                    updatedRoomIDs.Add(currentEv.RoomID);
                    i++;
                    j++;
                    continue;
                }
                i++;
                j++;
            }

            // The passed container is kept itself, not a copy.
            this.currentRoomEvents = container;
        }
    }
}
