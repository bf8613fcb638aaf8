using System;
using System.Text;

namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// Provides various string extension methods.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Encodes the text into Base64 using UTF8 encoding.
        /// </summary>
        /// <returns>Base64 encoded string.</returns>
        /// <param name="text">Text.</param>
        public static string ToBase64(this string text)
        {
            return ToBase64(text, Encoding.UTF8);
        }

        /// <summary>
        /// Encodes the text into Base64 using specified encoding. If text is empty, returns empty string too.
        /// </summary>
        /// <returns>Base64 encoded string.</returns>
        /// <param name="text">Text.</param>
        /// <param name="encoding">Encoding.</param>
        public static string ToBase64(this string text, Encoding encoding)
        {
            // Null or empty input is returned as is, so null stays null.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return Convert.ToBase64String(encoding.GetBytes(text));
        }

        /// <summary>
        /// Decodes Base64 using UTF8 encoding.
        /// </summary>
        /// <returns><c>true</c>, if base64 was parsed, <c>false</c> otherwise.</returns>
        /// <param name="text">Text.</param>
        /// <param name="decodedText">Decoded text.</param>
        public static bool TryParseBase64(this string text, out string decodedText)
        {
            return TryParseBase64(text, Encoding.UTF8, out decodedText);
        }

        /// <summary>
        /// Decodes Base64 using specified encoding. If text is empty, returns false and empty decodedText.
        /// </summary>
        /// <returns><c>true</c>, if base64 was parsed, <c>false</c> otherwise.</returns>
        /// <param name="text">Text.</param>
        /// <param name="encoding">Encoding.</param>
        /// <param name="decodedText">Decoded text.</param>
        public static bool TryParseBase64(this string text, Encoding encoding, out string decodedText)
        {
            // For null or empty input, decodedText is the input itself and the result is false.
            if (string.IsNullOrEmpty(text))
            {
                decodedText = text;
                return false;
            }

            // Invalid base64 or a decoding error gives false with a null decodedText.
            try
            {
                var bytes = Convert.FromBase64String(text);
                decodedText = encoding.GetString(bytes);
                return true;
            }
            catch (Exception ex)
            {
                decodedText = null;
                return false;
            }
        }
    }
}
