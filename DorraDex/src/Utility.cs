/*
 * Counts how often one string occurs in another. For "aaaa" and "aa", CountOccurances skips past
 * each match and returns 2, while CountOverlappingOccurances steps on one character at a time and
 * returns 3.
 */
namespace DorraDex
{
    public class Utility
    {
        public static int CountOccurances(string str, string compare)
        {
            int returnInt = 0;
            int index = 0;

            while((index = str.IndexOf(compare,index)) != -1) {
                index += compare.Length;
                returnInt ++;
            }

            return returnInt;
        }

        public static int CountOverlappingOccurances(string str, string compare)
        {
            int returnInt = 0;
            int index = 0;

            while((index = str.IndexOf(compare,index)) != -1) {
                index ++;
                returnInt ++;
            }

            return returnInt;
        }
    }
}
