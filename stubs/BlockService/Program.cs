// Stand-in for the upload block service (UploadBlocks.svc) that UploadTask uploads to; it is not
// that service. It serves the three calls UploadTask makes and joins the uploaded blocks into files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using UploadTask;

namespace BlockService
{
    class Program
    {
        static readonly Dictionary<string, Dictionary<string, byte[]>> uploads = new Dictionary<string, Dictionary<string, byte[]>>();
        static string filesFolder;

        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8731/UploadBlocks.svc/";
            filesFolder = Path.Combine(Path.GetTempPath(), "BlockService" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(filesFolder);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            Console.WriteLine("files: " + filesFolder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response, prefix);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response, string prefix)
        {
            string[] segments = request.Url.Segments;
            string call = segments.Last();
            string userID = segments[segments.Length - 2].TrimEnd('/');

            if (request.HttpMethod == "GET" && call == "getuploadbuffercredentials")
            {
                string uploadID = Guid.NewGuid().ToString("N");
                uploads[uploadID] = new Dictionary<string, byte[]>();
                Answer(response, new UploadBufferCredentials { UploadID = uploadID, UploadURL = prefix + "upload?uploadid=" + uploadID });
            }
            else if (request.HttpMethod == "PUT" && call == "upload" && request.QueryString["comp"] == "block")
            {
                Dictionary<string, byte[]> blocks;
                if (!uploads.TryGetValue(request.QueryString["uploadid"], out blocks))
                {
                    response.StatusCode = 404;
                    return;
                }
                using (MemoryStream block = new MemoryStream())
                {
                    request.InputStream.CopyTo(block);
                    blocks[request.QueryString["blockid"]] = block.ToArray();
                }
                response.StatusCode = 201;
            }
            else if (request.HttpMethod == "POST" && call == "uploadbufferfilecomplete")
            {
                Answer(response, Complete(request, userID));
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        /// <summary>
        /// Joins the blocks in the order of the posted ID list into one file.
        /// </summary>
        static WebUploadResponse Complete(HttpListenerRequest request, string userID)
        {
            string blockList = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string uploadID = request.QueryString["uploadid"];

            Dictionary<string, byte[]> blocks;
            if (uploadID == null || !uploads.TryGetValue(uploadID, out blocks))
                return new WebUploadResponse { IsError = true, Error = "unknown upload " + uploadID };

            string[] blockIDs = blockList.Split(new[] { "-------" }, StringSplitOptions.None);
            string missing = blockIDs.FirstOrDefault(id => !blocks.ContainsKey(id));
            if (missing != null)
                return new WebUploadResponse { IsError = true, Error = "missing block " + missing };

            string filePath = Path.Combine(filesFolder, uploadID);
            using (FileStream file = File.Create(filePath))
            {
                foreach (string id in blockIDs)
                    file.Write(blocks[id], 0, blocks[id].Length);
            }
            uploads.Remove(uploadID);

            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return new WebUploadResponse
            {
                NewItem = new CItem
                {
                    IDSong = request.QueryString["songid"],
                    Filename = request.QueryString["filenamewithextension"],
                    Size = new FileInfo(filePath).Length.ToString(),
                    Hash = request.QueryString["songhash"],
                    UserID = userID,
                    DeviceID = request.QueryString["device_id"],
                    Is_Uploaded = 1,
                    DateAdded = now,
                    DateCreated = now,
                    LastModification = now
                }
            };
        }

        static void Answer(HttpListenerResponse response, object body)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.ContentType = "application/json";
            response.OutputStream.Write(json, 0, json.Length);
        }
    }
}
