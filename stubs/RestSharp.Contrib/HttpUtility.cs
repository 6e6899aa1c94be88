// Stand-in for RestSharp.Contrib.HttpUtility, which no served RestSharp version holds: only the
// UrlDecode that Extensions.DecodeHTML calls, handed on to the framework's WebUtility.
namespace RestSharp.Contrib
{
    internal static class HttpUtility
    {
        /// <summary>
        /// Turns %XX escapes into their characters and a plus sign into a space.
        /// </summary>
        public static string UrlDecode(string str)
        {
            return System.Net.WebUtility.UrlDecode(str);
        }
    }
}
