/*
 * Provides string helpers that read a whole stream as UTF-8 text, percent-escape a fixed set of
 * characters, and reverse those escapes with a final URL decode. The methods share no state and
 * can be called in any order.
 */
using System;
using System.IO;
using System.Text;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json;

namespace UploadTask
{
    public static class Extensions
    {
        public static string HttpStreamToString(Stream pHttpStream)
        {
            var pEncoding = System.Text.Encoding.GetEncoding("utf-8");

            // Disposing the reader at the end of the using block also closes the passed stream, so
            // the caller cannot read from it again.
            using (var pReader = new StreamReader(pHttpStream, pEncoding))
            {
                var xResponseString = pReader.ReadToEnd();
                GC.Collect();
                return xResponseString;
            }
        }

        /// <summary>
        /// Characters not listed below, such as space, colon and plus, pass through unchanged, and
        /// a null input throws on the first Replace.
        /// </summary>
        public static string EncodeHTML(this string pStringToEncode)
        {
            string aStrEncoded = pStringToEncode;

            // The percent sign is escaped first so that the percent signs added by later
            // replacements are not escaped again: "50%/x" becomes "50%25/x" and then "50%25%2Fx".
            aStrEncoded = aStrEncoded.Replace(@"%", "%25");
            aStrEncoded = aStrEncoded.Replace("!", "%21");
            aStrEncoded = aStrEncoded.Replace(@"""", "%22");
            aStrEncoded = aStrEncoded.Replace(@"#", "%23");
            aStrEncoded = aStrEncoded.Replace(@"$", "%24");
            aStrEncoded = aStrEncoded.Replace(@"&", "%26");
            aStrEncoded = aStrEncoded.Replace(@"'", "%27");
            aStrEncoded = aStrEncoded.Replace(@"*", "%2A");
            aStrEncoded = aStrEncoded.Replace(@"`", "%60");
            aStrEncoded = aStrEncoded.Replace(@"/", "%2F");
            aStrEncoded = aStrEncoded.Replace(@"<", "%3C");
            aStrEncoded = aStrEncoded.Replace(@">", "%3E");
            aStrEncoded = aStrEncoded.Replace(@"\", "%5C");
            aStrEncoded = aStrEncoded.Replace(@"@", "%40");

            return aStrEncoded;
        }

        /// <summary>
        /// Undoes the listed escapes plus %3A and %20, then URL-decodes the rest, %25 included, so
        /// a plus sign also becomes a space: "a%2Fb+c" gives "a/b c". Null input throws.
        /// </summary>
        public static string DecodeHTML(string pStringToDecode)
        {
            string aStrDecoded = pStringToDecode;

            aStrDecoded = aStrDecoded.Replace("%21", "!");
            aStrDecoded = aStrDecoded.Replace("%22", @"""");
            aStrDecoded = aStrDecoded.Replace(@"%23", "#");
            aStrDecoded = aStrDecoded.Replace(@"%24", "$");
            aStrDecoded = aStrDecoded.Replace(@"%26", "&");
            aStrDecoded = aStrDecoded.Replace(@"%27", "'");
            aStrDecoded = aStrDecoded.Replace(@"%2A", "*");
            aStrDecoded = aStrDecoded.Replace(@"%60", "`");
            aStrDecoded = aStrDecoded.Replace(@"%2F", "/");
            aStrDecoded = aStrDecoded.Replace(@"%3C", "<");
            aStrDecoded = aStrDecoded.Replace(@"%3E", ">");
            aStrDecoded = aStrDecoded.Replace(@"%5C", "\\");
            aStrDecoded = aStrDecoded.Replace(@"%40", "@");
            // Colon and space are decoded here even though EncodeHTML leaves them as they are.
            aStrDecoded = aStrDecoded.Replace(@"%3A", ":");
            aStrDecoded = aStrDecoded.Replace(@"%20", " ");
            // This runs after the explicit replacements, so %25 turns back into a percent sign
            // last: "50%25%2Fx" becomes "50%25/x" and then "50%/x".
            aStrDecoded = RestSharp.Contrib.HttpUtility.UrlDecode(aStrDecoded);

            return aStrDecoded;
        }
    }
}
