/*
 * Static helpers for enum labels, byte arrays, console output, application styles and display time
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Valmezo
{
    public static class GenFunc
    {
        public static string PrintEnumToStringWithSpaces(Enum value)
        {
            // Inserts a space wherever a lowercase letter meets an uppercase one: "LargestUnit"
            // gives "Largest Unit", and "ABC" stays as it is.
            return Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }

        public static byte[] JoinArrays(List<byte[]> arrays)
        {
            return arrays.SelectMany(a => a).ToArray();
        }

        public static bool CompareByteArrays(byte[] a, byte[] b)
        {
            // False when either array is null, even when both are.
            return a != null && b != null && a.SequenceEqual(b);
        }

        public static bool CompareByteArrays(byte[] a, byte[] b, int count)
        {
            // A count longer than either array gives false; a count of 0 with two non-null arrays
            // gives true.
            if (a == null || b == null || a.Length < count || b.Length < count)
                return false;
            return a.Take(count).SequenceEqual(b.Take(count));
        }

        // length 0 = to the end
        public static byte[] ByteArray_SubBytes(byte[] source, int start, int length)
        {
            // For a 10-byte source with start 4, length 0 becomes 6. BlockCopy throws when start
            // plus length runs past the end.
            if (length == 0)
                length = source.Length - start;
            var result = new byte[length];
            Buffer.BlockCopy(source, start, result, 0, length);
            return result;
        }

        public static void WriteConsoleMsg(string msg)
        {
            Console.WriteLine(msg);
        }

        public static Style GetStyleFromApplicationResource(string key)
        {
            return (Style)Application.Current.Resources[key];
        }

        // seconds since 1970 of the local wall time, as the display's clock counts and reads it back
        public static double ConvertToUnixTimeFromLocal(DateTime localTime)
        {
            // The subtraction ignores DateTime.Kind, so a UTC value would be counted as if it were
            // local.
            return (localTime - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
