/*
 * Small helpers for file names, single-item sequences and fixed-length byte arrays.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Cyviria.MostraLog.Model
{
    static class Utilities
    {
        /// <summary>
        /// Each character from Path.GetInvalidFileNameChars becomes an underscore, e.g. a:b?.txt
        /// becomes a_b_.txt.
        /// </summary>
        public static string ReplaceInvalidPathChars(string input)
        {
            var r = new Regex(@"[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + @"]");
            return r.Replace(input, @"_");
        }

        public static IEnumerable<T> ToEnumerable<T>(this T obj)
        {
            yield return obj;
        }

        /// <summary>
        /// Pads with zeros or truncates: [1,2,3] with length 5 gives [1,2,3,0,0], with length 2
        /// gives [1,2].
        /// </summary>
        public static byte[] ToZeroPaddedArray(this byte[] array, int length)
        {
            var zeroPaddedTag = new byte[length];
            System.Array.Copy(array, 0, zeroPaddedTag, 0, System.Math.Min(array.Length, length));
            return zeroPaddedTag;
        }
    }
}
