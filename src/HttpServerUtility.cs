using System;

namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// Collection of utility methods
    /// </summary>
    public static class HttpServerUtility
    {
        /// <summary>
        /// Encodes a byte[] value into a base 64 encoded string that can be used to passed in url's etc
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string UrlTokenEncode(byte[] input)
        {
            // Null throws and an empty array gives an empty string. Output is base64 with '+' as
            // '-' and '/' as '_', trailing '=' removed, and their count appended as a digit. Bytes
            // {1} give "AQ==", then "AQ2".
            if (input == null)
                throw new ArgumentNullException("input");

            if (input.Length < 1)
                return string.Empty;

            char[] base64 = null;

            //Convert to b64encoded string.
            string b64 = Convert.ToBase64String(input);
            if (b64 == null)
                return null;

            //strip out trailing ='s
            int len = b64.Length;
            while ((len > 0) && (b64[len - 1] == '='))
                len--;

            //create a buffer to hold the trailing string info and the trailing ='s
            base64 = new char[len + 1];

            //place the number of ='s at the end.
            base64[len] = (char)((int)'0' + (b64.Length - len));

            for (int i = 0; i < len; i++)
            {
                char c = b64[i];
                switch (c)
                {
                    case '+':
                        base64[i] = '-';
                        break;

                    case '/':
                        base64[i] = '_';
                        break;

                    case '=':
                        base64[i] = c;
                        break;

                    default:
                        base64[i] = c;
                        break;
                }
            }

            return new string(base64);
        }

        /// <summary>
        /// Decodes base 64 encoded strings that could be safely passed in url's into it's original byte[] value.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] UrlTokenDecode(string input)
        {
            // Reverses UrlTokenEncode. The last character is the padding count, and a value
            // outside 0 to 10 returns null. "AQ2" becomes "AQ==", then bytes {1}. Malformed base64
            // makes Convert throw.
            if (input == null)
                throw new ArgumentNullException("input");

            int len = input.Length;
            if (len < 1)
                return new byte[0];

            //first get the trailing number of ='s
            int num_equal_base64_char = ((int)input[len - 1] - (int)'0');

            //check if the number is between 0 and 10
            if (num_equal_base64_char < 0 || num_equal_base64_char > 10)
                return null;

            // Length is the payload without the count digit, plus the restored padding.
            char[] base64 = new char[len - 1 + num_equal_base64_char];

            for (int i = 0; i < len - 1; i++)
            {
                char c = input[i];

                switch (c)
                {
                    case '-':
                        base64[i] = '+';
                        break;

                    case '_':
                        base64[i] = '/';
                        break;

                    default:
                        base64[i] = c;
                        break;
                }
            }

            //Replace trailing ='s 
            for (int i = len - 1; i < base64.Length; i++)
            {
                base64[i] = '=';
            }

            //convert base64 data back to it's original form.
            return Convert.FromBase64CharArray(base64, 0, base64.Length);
        }
    }
}
