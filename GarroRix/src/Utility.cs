using System;
using System.Collections.Generic;

namespace GarroRix
{
    static class Utility
    {
        /// <summary>
        /// Finds the next available ID of the number sequence.
        /// </summary>
        /// <remarks>Source list must be sorted for the time being, otherwise this will not return proper results!</remarks>
        /// <param name="source">The source list of numbers</param>
        /// <param name="baseId">The base number of the list (Example: if the list is not used to 1, then this would need to be 2 (and what not)</param>
        public static int getNextAvailableId(List<int> source, int baseId = 1)
        {
            int previous = baseId - 1;
            for (int i = 0; i < source.Count; i++)
            {
                if (i == 0)
                {
                    // Check if the base ID is free
                    if (source[i] > baseId)
                        return baseId;

                    previous = source[i];
                }
                else
                {
                    if (source[i] - 1 != previous)
                        // There is a gap after the previous number.
                        return previous + 1;

                    previous = source[i];
                }
            }

            return previous + 1;
        }

        public static int getUnixTimestamp()
        {
            int unixTimestamp = (Int32)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            return unixTimestamp;
        }

        /// <summary>
        /// Pads and limits a string to a specific length
        /// </summary>
        /// <param name="str">The string to format</param>
        /// <param name="length">The maximum length</param>
        /// <returns>Truncated and padded string</returns>
        public static string nssPadLimit(string str, int length)
        {
            // Padding comes first and truncation second, so the result is always exactly length
            // characters. Example: ("abc", 5) gives "abc  ", and ("abcdef", 4) gives "abcd".
            return truncateString(str.PadRight(length), length);
        }

        /// <summary>
        /// Truncates a string to a certain size
        /// </summary>
        /// <param name="str">The string</param>
        /// <param name="length">Max length it should be</param>
        /// <returns>The truncated string</returns>
        public static string truncateString(string str, int length)
        {
            if (str.Length > length)
                return str.Substring(0, length);

            return str;
        }

        public static string parseTime(DateTime time)
        {
            int hour = time.Hour;
            // 24-hour HHmm with no separator, always 4 characters; 9:05 gives "0905" and 21:30
            // gives "2130".
            return hour.ToString("00") + time.Minute.ToString("00");
        }
    }
}
