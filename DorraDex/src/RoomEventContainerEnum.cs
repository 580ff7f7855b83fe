using System;
using System.Collections;
using System.Collections.Generic;

/*	Custom Enumerator class to handle our custom
 *	container.
 */
namespace DorraDex
{
    /// <summary>
    /// Iterates the container's list directly, so changes to that list during iteration are not
    /// detected.
    /// </summary>
    public class RoomEventContainerEnum : IEnumerator<RoomEvent> //declares we are using a specific type
    {
        private List<RoomEvent> roomEvents;

        //Current -> is the property representing our current location in the list
        public RoomEvent Current
        {
            get
            {
                try
                {
                    // List indexing throws ArgumentOutOfRangeException, not
                    // IndexOutOfRangeException, so reading before MoveNext or after the end throws
                    // that exception rather than InvalidOperationException.
                    return roomEvents[position];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new InvalidOperationException();
                }
            }
        }
        private int position = -1;

        //constructor
        public RoomEventContainerEnum(List<RoomEvent> events)
        {
            roomEvents = events;
        }

        //IEnumerator<RoomEvent>
        public bool MoveNext()
        {
            position++;
            // position keeps increasing on every call, even after the end.
            return (position < roomEvents.Count);
        }

        //IEnumerator<RoomEvent>
        public void Reset()
        {
            position = -1;
        }

        //IDisposable
        void IDisposable.Dispose()
        {
        }

        //IEnumerator
        //IS NECESSARY
        //Implements the non-generic enumerator object interfaces
        object IEnumerator.Current
        {
            get { return Current; }
        }
    }
}
