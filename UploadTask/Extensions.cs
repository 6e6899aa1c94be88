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
        /// <summary>
        /// Reads the whole stream as UTF-8; disposing the reader also closes the given stream, so
        /// the caller cannot reuse it.
        /// </summary>
        public static string HttpStreamToString(Stream pHttpStream)
        {
            var pEncoding = System.Text.Encoding.GetEncoding("utf-8");

            using (var pReader = new StreamReader(pHttpStream, pEncoding))
            {
                var xResponseString = pReader.ReadToEnd();
                GC.Collect();
                return xResponseString;
            }
        }

        /// <summary>
        /// Replaces each listed character with a percent escape, one pass per character; others,
        /// spaces included, pass through, so "a&amp;b/c" becomes "a%26b%2Fc". Null input throws.
        /// </summary>
        public static string EncodeHTML(this string pStringToEncode)
        {
            string aStrTempPloc = pStringToEncode;

            aStrTempPloc = aStrTempPloc.Replace(@"%", "%25");
            aStrTempPloc = aStrTempPloc.Replace("!", "%21");
            aStrTempPloc = aStrTempPloc.Replace(@"""", "%22");
            aStrTempPloc = aStrTempPloc.Replace(@"#", "%23");
            aStrTempPloc = aStrTempPloc.Replace(@"$", "%24");
            aStrTempPloc = aStrTempPloc.Replace(@"&", "%26");
            aStrTempPloc = aStrTempPloc.Replace(@"'", "%27");
            aStrTempPloc = aStrTempPloc.Replace(@"*", "%2A");
            aStrTempPloc = aStrTempPloc.Replace(@"`", "%60");
            aStrTempPloc = aStrTempPloc.Replace(@"/", "%2F");
            aStrTempPloc = aStrTempPloc.Replace(@"<", "%3C");
            aStrTempPloc = aStrTempPloc.Replace(@">", "%3E");
            aStrTempPloc = aStrTempPloc.Replace(@"\", "%5C");
            aStrTempPloc = aStrTempPloc.Replace(@"@", "%40");

            return aStrTempPloc;
        }

        /// <summary>
        /// Undoes the listed escapes plus %3A and %20, then URL-decodes the rest, %25 included, so
        /// a plus sign also becomes a space: "a%2Fb+c" gives "a/b c". Null input throws.
        /// </summary>
        public static string DecodeHTML(string pStringToEncode)
        {
            string aStrTempPloc = pStringToEncode;

            aStrTempPloc = aStrTempPloc.Replace("%21", "!");
            aStrTempPloc = aStrTempPloc.Replace("%22", @"""");
            aStrTempPloc = aStrTempPloc.Replace(@"%23", "#");
            aStrTempPloc = aStrTempPloc.Replace(@"%24", "$");
            aStrTempPloc = aStrTempPloc.Replace(@"%26", "&");
            aStrTempPloc = aStrTempPloc.Replace(@"%27", "'");
            aStrTempPloc = aStrTempPloc.Replace(@"%2A", "*");
            aStrTempPloc = aStrTempPloc.Replace(@"%60", "`");
            aStrTempPloc = aStrTempPloc.Replace(@"%2F", "/");
            aStrTempPloc = aStrTempPloc.Replace(@"%3C", "<");
            aStrTempPloc = aStrTempPloc.Replace(@"%3E", ">");
            aStrTempPloc = aStrTempPloc.Replace(@"%5C", "\\");
            aStrTempPloc = aStrTempPloc.Replace(@"%40", "@");
            aStrTempPloc = aStrTempPloc.Replace(@"%3A", ":");
            aStrTempPloc = aStrTempPloc.Replace(@"%20", " ");
            aStrTempPloc = RestSharp.Contrib.HttpUtility.UrlDecode(aStrTempPloc);

            return aStrTempPloc;
        }
    }
}
