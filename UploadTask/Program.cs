/*
 * Runs as a helper process that uploads one file for a parent application and reports back over
 * two named pipes named from a channel code in the first argument. It connects as a pipe client to
 * receive JSON init data and hosts its own pipe server to send status strings back. Once both
 * links and the data are in, it opens the file and drives REST_UploadManager until a completion or
 * failure event sets a shared flag. The serialized upload response, or a prefixed error string,
 * then goes to the parent, and the process kills itself if the parent exits or an exception goes
 * unhandled.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UploadTask;
using RestSharp;

namespace UploadTask
{
    class Program
    {
        /// <summary>
        /// The receiver is the pipe client that brings in init data, and the sender is the pipe
        /// server this process hosts to push status back. They are static so the
        /// unhandled-exception handler can reach them, and either may still be null when an early
        /// failure is caught.
        /// </summary>
        internal static IPCClient uploadSongIPCReceiver = null;
        internal static IPCServer uploadSongIPCSender = null;

        static void Main(string[] cmdArgs)
        {
            UploadTaskInitData initData = null;

            try
            {
                // Raises the per-host cap on concurrent HTTP connections above the framework
                // default, so up to 64 requests to one host can run at once.
                ServicePointManager.DefaultConnectionLimit = 64;

                // Without a channel code there is no pipe to report to, so the process exits
                // silently.
                if (cmdArgs.Length == 0)
                    return;
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                // The upload is tied to a parent process found by its fixed name. If none is
                // running, the task exits; when the parent exits, MainApp_Exited kills this
                // process even mid-upload.
                Process mainApp = Process.GetProcessesByName("Style Jukebox").FirstOrDefault();
                if (mainApp == null)
                    return;
                mainApp.EnableRaisingEvents = true;
                mainApp.Exited += MainApp_Exited;

                string ipcChannelCode = cmdArgs[0];

                uploadSongIPCReceiver = new IPCClient();
                uploadSongIPCReceiver.ServerDisconnected += UploadSongIPCReceiver_ServerDisconnected;
                // Pipe names are built from the channel code: code 42 gives uploadipcserver42 for
                // input and uploadipcclient42 for output, so the parent must create matching
                // names.
                uploadSongIPCReceiver.Connect(string.Format("\\\\.\\pipe\\uploadipcserver{0}", ipcChannelCode));

                //wait until connections to named pipes are opened
                bool connected = TimeoutLoop.WhileTimeout(() => { return !(uploadSongIPCReceiver.Connected); },
                                                          TimeSpan.FromSeconds(50), () => {
                     // Connect is retried on every pass until Connected is true, with 100 ms
                     // between passes for up to 50 seconds.
                     uploadSongIPCReceiver.Connect(string.Format("\\\\.\\pipe\\uploadipcserver{0}", ipcChannelCode));
                                                       }, 100);
                if (!connected)
                {
                    return;
                }

                byte[] uploadData = null;

                // The handler overwrites uploadData with each incoming message; the polling loop
                // below deserializes whatever is stored once it is no longer null.
                IPCClient.MessageReceivedHandler songDataReceived = new IPCClient.MessageReceivedHandler((message) =>
                {
                    uploadData = message;
                });
                uploadSongIPCReceiver.MessageReceived += songDataReceived;

                uploadSongIPCSender = new IPCServer();
                uploadSongIPCSender.Start(string.Format("\\\\.\\pipe\\uploadipcclient{0}", ipcChannelCode));
                // Waits up to 50 seconds for the parent to connect as a client, because every
                // status reply goes through this server.
                connected = TimeoutLoop.WhileTimeout(() => { return uploadSongIPCSender.TotalConnectedClients == 0; },
                                                          TimeSpan.FromSeconds(50), () => {Thread.Sleep(50);}, 50);
                if (!connected)
                {
                    return;
                }

                // The init data may already have arrived while the pipes were connecting. If not,
                // this polls every 50 ms for up to 50 seconds, and on timeout the process exits
                // without replying.
                connected = TimeoutLoop.WhileTimeout(() => { return uploadData == null; },
                                                          TimeSpan.FromSeconds(50), () => { Thread.Sleep(50); }, 50);
                if (!connected)
                {
                    return;
                }
                
                initData = JsonConvert.DeserializeObject<UploadTaskInitData>(Encoding.UTF8.GetString(uploadData));
                // The JSON text null deserializes to null, which is reported as error_initdata
                // before exiting; malformed JSON throws instead and is handled by the outer catch.
                if (initData == null)
                {
                    uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes("error_initdata"));
                    uploadSongIPCSender = null;
                    uploadSongIPCReceiver.Disconnect();

                    return;
                }

                string output = string.Empty;

                // WaitForFile retries sharing conflicts briefly, and the using block disposes the
                // stream on every exit, including the early returns inside it.
                using (FileStream uploadFile = WaitForFile(initData.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long fileLength = uploadFile.Length;

                    bool lUploadCompleted = false;

                    try
                    {
                        #region IEventHandlers

                        REST_UploadManager lUploadFile = new REST_UploadManager(initData, uploadFile);

                        EventHandler lUploadCompletedHandler = null;
                        EventHandler lProcessingUploadHandler = null;
                        ErrorEventHandler lUploadErrorHandler = null;
                        Stopwatch sw_uploadStarted = Stopwatch.StartNew();

                        Debug.Write(string.Format("Upload started for {0} at {1}", initData.FilePath, DateTime.Now.ToString()));

                        // The completion and failure handlers both detach all three handlers and
                        // set the same flag. The wait below therefore ends on either outcome, and
                        // any later event is ignored.
                        lUploadFile.UploadCompleted += lUploadCompletedHandler = delegate(object sender, EventArgs args)
                        {
                            try
                            {
                                lUploadFile.UploadCompleted -= lUploadCompletedHandler;
                                lUploadFile.UploadFailed -= lUploadErrorHandler;
                                lUploadFile.ProcessingUpload -= lProcessingUploadHandler;

                                lUploadCompleted = true;

                                sw_uploadStarted.Stop();

                                Debug.Write(string.Format("Upload completed for {0} - {1} MS", initData.FilePath, sw_uploadStarted.ElapsedMilliseconds));
                            }
                            catch (Exception ex)
                            {
                                if(Debugger.IsAttached)
                                {
                                }
                            }
                        };

                        // Forwards processing to the parent and then detaches itself, so repeated
                        // ProcessingUpload events send only one message.
                        lUploadFile.ProcessingUpload += lProcessingUploadHandler = delegate(object sender, EventArgs args)
                        {
                            try
                            {
                                uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes("processing"));
                                Thread.Sleep(1);
                                lUploadFile.ProcessingUpload -= lProcessingUploadHandler;
                            }
                            catch (Exception ex)
                            {
                                if (Debugger.IsAttached)
                                {
                                }
                            }
                        };

                        // A failure is not reported here. The result sent afterwards depends only
                        // on webUploadResponse, and output stays an empty string when that is
                        // null.
                        lUploadFile.UploadFailed += lUploadErrorHandler = delegate(object sender, ErrorEventArgs args)
                        {
                            try
                            {
                                lUploadFile.UploadCompleted -= lUploadCompletedHandler;
                                lUploadFile.UploadFailed -= lUploadErrorHandler;
                                lUploadFile.ProcessingUpload -= lProcessingUploadHandler;

                                lUploadCompleted = true;
                            }
                            catch (Exception ex)
                            {
                                lUploadCompleted = true;

                                if (Debugger.IsAttached)
                                {
                                }
                            }
                        };

                        #endregion

                        lUploadFile.Upload();
                        // Polls the flag every 50 ms for up to 500 seconds; on timeout the task
                        // returns without sending anything to the parent.
                        connected = TimeoutLoop.WhileTimeout(() => { return !lUploadCompleted; },
                                                          TimeSpan.FromSeconds(500), () => { Thread.Sleep(50); }, 50);
                        if (!connected)
                        {
                            return;
                        }

                        if (lUploadFile.webUploadResponse != null)
                        {
                            output = JsonConvert.SerializeObject(lUploadFile.webUploadResponse);

                            if (output == null)
                            {
                                uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes(string.Format("error_parsingresponse - {0}", output)));
                                uploadSongIPCReceiver.Disconnect();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Concatenates the message and stack trace of the exception and of its
                        // first inner exception, with no separators, into the error text.
                        output = ex.Message;
                        output += ex.StackTrace;
                        if (ex.InnerException != null)
                        {
                            output += ex.InnerException.Message;
                            output += ex.InnerException.StackTrace;
                        }

                        lUploadCompleted = true;

                        uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes(string.Format("error_uploadtaskcore - {0}", output)));
                        uploadSongIPCReceiver.Disconnect();
                        return;
                    }

                    //try to write the response, sometimes this throws exception for no apparent reason
                    try
                    {
                        // Sends the JSON response, or the empty or error text gathered above, and
                        // then disconnects the receiving pipe. If sending throws, the failure is
                        // reported once more under its own prefix.
                        uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes(output));
                        //cleanup
                        uploadSongIPCReceiver.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        output = ex.Message;
                        output += ex.StackTrace;
                        if (ex.InnerException != null)
                        {
                            output += ex.InnerException.Message;
                            output += ex.InnerException.StackTrace;
                        }

                        uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes(string.Format("error_creating_tempfileresponse - {0}", output)));
                        uploadSongIPCReceiver.Disconnect();
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                try
                {
                    // Access denials, for example when opening the file, get a fixed message. The
                    // empty catch covers a sender that is still null or a broken pipe.
                    uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes("error - not authorized"));
                    uploadSongIPCReceiver.Disconnect();
                }
                catch { }

            }
            catch (Exception ex)
            {
                try
                {
                    // Reports a locked file with its own message. If initData is still null,
                    // reading FilePath throws, the empty catch swallows that, and the generic
                    // error below is sent instead.
                    if (IsFileLocked(new FileInfo(initData.FilePath)))
                    {
                        uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes("error - filelocked"));
                        uploadSongIPCReceiver.Disconnect();

                        return;
                    }
                }
                catch
                { }

                string output = ex.Message;
                output += ex.StackTrace;
                if (ex.InnerException != null)
                {
                    output += ex.InnerException.Message;
                    output += ex.InnerException.StackTrace;
                }
                
                try
                {
                    uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes(string.Format("error - {0}", output)));
                    uploadSongIPCReceiver.Disconnect();
                }
                catch {}
            }
        }

        private static void MainApp_Exited(object sender, EventArgs e)
        {
            try
            {
                // Ends this process as soon as the parent exits, abandoning any upload in
                // progress; the exception is rethrown only when a debugger is attached.
                Process.GetCurrentProcess().Kill();
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                    throw ex;
            }          
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (uploadSongIPCReceiver != null && uploadSongIPCReceiver.Connected)
                {
                    // Sends the exception message only while the receiving pipe reports a
                    // connection. A non-Exception payload makes the cast throw, which is
                    // swallowed, and the process then kills itself.
                    uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes("error - "+ ((Exception)e.ExceptionObject).Message));
                }
            }
            catch { }
            try
            {
                Process.GetCurrentProcess().Kill();
                return;
            }
            catch { }
        }

        /// <summary>
        /// Named pipe have shutdown client process.
        /// Main proess must have crashed.
        /// </summary>
        static void UploadSongIPCReceiver_ServerDisconnected()
        {
            if (Debugger.IsAttached)
                Debug.WriteLine("UploadTask IPC client has shut down because server disconnected");
        }

        private static bool IsFileLocked(FileInfo file)
        {
             FileStream stream = null;

             try
             {
                 
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
             }
             catch (IOException ex)
             {
                 try
                 {
                     // Each detected lock also writes the exception to a new, uniquely named text
                     // file in a fixed log folder, and any failure while writing it is ignored.
                     using (StreamWriter sw = new StreamWriter(@"C:\Logs\indexcrashes\" + Guid.NewGuid().ToString("N") + ".txt"))
                     {
                         sw.WriteLine(ex.Message);
                         sw.WriteLine(ex.StackTrace);
                         if (ex.InnerException != null)
                         {
                             sw.WriteLine(ex.InnerException.Message);
                             sw.WriteLine(ex.InnerException.StackTrace);
                         }
                     }
                 }
                 catch { }

                 return true;             
             }
             finally
             {
                 if (stream != null)
                 {
                     stream.Close();
                     stream.Dispose();
                 }
             }
             
             return false;
        }

        private static FileStream WaitForFile(string fullPath, FileMode mode, FileAccess access, FileShare share)
        {
            // Makes up to 10 attempts with a 50 ms pause after each failure, about half a second
            // of waiting in all. Only IOException is retried, and the last one is rethrown.
            for (int numTries = 0; numTries < 10; numTries++)
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(fullPath, mode, access, share);
                    // Reading one byte confirms the file can actually be read, and the position is
                    // then reset so the uploader starts at offset 0.
                    fs.ReadByte();
                    fs.Seek(0, SeekOrigin.Begin);
                    return fs;
                }
                catch (IOException)
                {
                    if (fs != null)
                        fs.Dispose();
                    Thread.Sleep(50);
                    if (numTries == 9)
                        throw;
                }
            }
           return null;
        }     
        
    }
}
