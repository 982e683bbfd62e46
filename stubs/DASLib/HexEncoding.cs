// Stand-in for the recorder communication library: no unit is reached.
using System;
using System.Text;

namespace RALMEDEX.Utilities
{
    public static class HexEncoding
    {
        /// <summary>
        /// Returns the bytes of the hex digit pairs in hex; discarded counts the characters that are
        /// no hex digit, and a last digit left without a pair.
        /// </summary>
        public static byte[] GetBytes(string hex, ref int discarded)
        {
            discarded = 0;
            StringBuilder digits = new StringBuilder();
            foreach (char c in hex)
            {
                if (Uri.IsHexDigit(c))
                {
                    digits.Append(c);
                }
                else
                {
                    discarded++;
                }
            }
            if (digits.Length % 2 != 0)
            {
                digits.Length--;
                discarded++;
            }
            return Convert.FromHexString(digits.ToString());
        }
    }
}
