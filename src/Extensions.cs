using System.Linq;

namespace HccServiceTool
{
    internal static class Extensions
    {
        /// <summary>
        /// Divides by 1024 until below 1024 or the largest unit is reached; 1536 gives "1.5 KB",
        /// and values past the TB range stay in TB.
        /// </summary>
        public static string PrintAsFilesize(this long filesize)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = filesize;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            return $"{len:0.##} {sizes[order]}";
        }

        public static bool IsNumeric(this string value)
        {
            // An empty string passes since All is true on no characters; char.IsNumber also
            // accepts non-ASCII digits and numeric symbols.
            return value.All(char.IsNumber);
        }

        public static long IndexOf(this byte[] data, byte[] pattern, long startIndex)
        {
            if (data == null)
                throw new System.ArgumentNullException("data");

            if (pattern == null)
                throw new System.ArgumentNullException("pattern");

            // if the pattern is longer than the data length
            // pattern will never match
            if (pattern.Length > data.Length)
                return -1;

            // loop for each byte and look for
            // possible match at that byte offset
            long loopEnd = data.Length - pattern.Length + 1;
            // The last start is data.Length - pattern.Length, so data[i + j] never reads past the
            // end; startIndex is not range-checked.
            for (long i = startIndex; i < loopEnd; i++)
            {
                // if the first byte matches, we've 
                // found a potential match... 
                if (data[i] == pattern[0])
                {
                    // check rest of pattern; 
                    // if we match the full pattern
                    // return the index match
                    long j = pattern.Length - 1;
                    // Compares from the last pattern byte down to index 1; index 0 already matched
                    // above.
                    for (; j >= 1; j--)
                    {
                        if (data[i + j] != pattern[j])
                            break;
                    }

                    // j reaches 0 only when every byte matched, so an early break leaves j at
                    // least 1.
                    if (j == 0) return i;
                }
            }

            // otherwise, we didn't find the pattern
            return -1;
        }
    }
}
