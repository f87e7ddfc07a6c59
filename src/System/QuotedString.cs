/*
 * Joins arrays into delimiter-separated strings, with or without single quotes around each item,
 * and splits such strings back into arrays or lists. The default delimiter is a comma. Also builds
 * random strings of decimal digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace System
{
    public class QuotedString
    {
        public const char DELIMITER_CHAR = ',';

        public static string ToQuotedString(string[] vs)
        {
            // Null or empty input returns null, unlike ToQuotedDelimitedList, which returns an
            // empty string for an empty array.
            if (vs == null || vs.Length == 0) return null;
            return ToQuotedDelimitedList(vs);
        }
        public static string ToQuotedString(int[] vs)
        {
            if (vs == null || vs.Length == 0) return null;
            // {1, 2} becomes "'1','2'".
            return ToQuotedDelimitedList(vs.Select(x => x.ToString()).ToArray());
        }

        public static String[] DelimiteredListToArray(string t)
        {
            return DelimiteredListToArray(t, DELIMITER_CHAR);
        }

        public static String[] DelimiteredListToArray(string t, char delim)
        {
            if (string.IsNullOrEmpty(t)) return null;
            // Split keeps empty entries and does not trim or strip quotes: "a,,b" gives "a", "",
            // "b".
            return t.Split(delim);
        }

        public static List<String> DelimiteredListToList(string t)
        {
            return DelimiteredListToList(t, DELIMITER_CHAR);
        }

        public static List<String> DelimiteredListToList(string t, char delim)
        {
            if (string.IsNullOrEmpty(t)) return null;
            List<String> rtn = new List<string>();
            rtn.AddRange(DelimiteredListToArray(t, delim));
            return rtn;
        }

        public static String ToDelimiteredList(string[] s)
        {
            return ToDelimiteredList(s, DELIMITER_CHAR);
        }


        public static string ToQuotedDelimitedList(string[] s)
        {
            var rtn = new StringBuilder();
            foreach (String t in s)
            {
                if (rtn.Length > 0) rtn.Append(DELIMITER_CHAR);
                // Items are not escaped, so a single quote inside an item passes through as is.
                rtn.Append("'" + t + "'");
            }
            return rtn.ToString();
        }

        public static String ToDelimiteredList(string[] s, char delim)
        {
            var rtn = new StringBuilder();
            foreach (String t in s)
            {
                // Adds the delimiter before every item and then removes the first character: {"a",
                // "b"} builds ",a,b" and returns "a,b". An empty array returns "".
                rtn.Append(delim + t);
            }
            String rtnStr = rtn.ToString();
            if (rtnStr.StartsWith(delim + string.Empty))
                rtnStr = rtnStr.Substring(1);
            return rtnStr;
        }

        /// <summary>
        /// Create Random Number 
        /// </summary>
        /// <returns></returns>
        public static String CreateRandomNumber(int NumCount)
        {
            String allChar = "0,1,2,3,4,5,6,7,8,9";
            String[] allCharArray;
            allCharArray = allChar.Split(',');
            String randomCode = "";
            int temp = -1;

            for (int i = 0; i < NumCount; i++)
            {
                // Picks an index from 0 to 9 with the cryptographic generator.
                int t = RandomNumberGenerator.GetInt32(allCharArray.Length);


                // If a digit equals the previous one, generation starts over from scratch by
                // recursion, so no two neighbouring digits are the same. NumCount of zero or less
                // returns "".
                if (temp == t)
                {
                    return CreateRandomNumber(NumCount);
                }

                temp = t;
                randomCode = randomCode + allCharArray[t];

            }
            return randomCode;
        }
    }
}
