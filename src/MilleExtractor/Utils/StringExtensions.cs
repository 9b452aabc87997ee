namespace MilleExtractor.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Decodes a hex-encoded text, two digits per character, as Notifications.ConvertHexToString
        /// does: "4142" gives "AB".
        /// </summary>
        public static string esa2string(this string hexValue)
        {
            return Notifications.ConvertHexToString(hexValue);
        }
    }
}
