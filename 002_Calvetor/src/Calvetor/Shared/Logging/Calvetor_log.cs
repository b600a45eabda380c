/*
 * Builds log lines prefixed with the local time and masks onion host names in the logged text.
 */
using System.Text.RegularExpressions;

namespace Calvetor.Shared.Logging
{
    public static class Calvetor_log
    {
        /// <summary>
        /// Matches 16 to 56 base32 characters followed by .onion at word boundaries, ignoring case;
        /// group 1 is the host part.
        /// </summary>
        private static readonly Regex Onion_address_regex = new(
            @"\b([a-z2-7]{16,56})\.onion\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Log(string The__text_to_log)
        {
            // Null or empty input returns an empty string, with no timestamp.
            if (string.IsNullOrEmpty(The__text_to_log))
            {
                return string.Empty;
            }

            return $"{DateTime.Now:yyyy.MM.dd HH:mm:ss} : {Log__sanitize(The__text_to_log)}";
        }

        private static string Log__sanitize(string The_text)
        {
            // Each host becomes the same number of x's, e.g. a 16-character host gives
            // xxxxxxxxxxxxxxxx.onion.
            return Onion_address_regex.Replace(
                The_text,
                The_match => new string('x', The_match.Groups[1].Value.Length) + ".onion");
        }
    }
}
