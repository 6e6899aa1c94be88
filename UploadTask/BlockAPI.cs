/*
 * Fetches upload buffer credentials from the block service with a synchronous HTTP GET and
 * deserializes the JSON body into UploadBufferCredentials. Every failure to get a response, and
 * every status other than 200, becomes an Exception with one fixed message, so callers cannot tell
 * a network error from a server rejection.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace UploadTask
{
    public class BlockAPI
    {
        public static UploadBufferCredentials GetUploadBufferCredentials(string Token, string UserID, string DeviceID, string BuildVersion)
        {
            // Placeholders are indexed, so Token t, UserID u1 and DeviceID d give
            // account/u1/getuploadbuffercredentials?token=t&device_id=d.
            string queryString = string.Format("account/{1}/getuploadbuffercredentials?token={0}&device_id={2}",
                                               Token,
                                               UserID,
                                               DeviceID);

                string endpoint = Configuration.RESTService_BlockService + queryString;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                request.Method = "GET";
                request.Headers.Add("ClientInfoPlatform", "Windows");
                request.Headers.Add("ClientInfoPlatformVersion", Environment.OSVersion.VersionString);
                request.Headers.Add("ClientInfoVersion", BuildVersion);
                request.Timeout = 10000;
                HttpWebResponse response = null;
                try
                {
                    // GetResponse throws WebException for 4xx and 5xx statuses, connection
                    // failures and the 10 second timeout, and all of these land in the catch
                    // below.
                    response = request.GetResponse() as HttpWebResponse;
                }
                catch
                {
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                    if (request != null)
                    {
                        request = null;
                    }
                    throw new Exception("erorr_nointernet");
                }


                // Handles statuses that GetResponse does not throw on, such as 204; only 200 goes
                // on to parsing.
                if (response == null || response.StatusCode != HttpStatusCode.OK)
                {
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                    if (request != null)
                    {
                        request = null;
                    }

                    throw new Exception("erorr_nointernet");
                }

                string jsonResult = Extensions.HttpStreamToString(response.GetResponseStream());

                if (response != null)
                {
                    response.Close();
                    response = null;
                }
                if (request != null)
                {
                    request = null;
                }

                return JsonConvert.DeserializeObject<UploadBufferCredentials>(jsonResult);
        }
    }
}
