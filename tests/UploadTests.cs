/*
 * Runs UploadTask's upload core inside the test process: REST_UploadManager against either a
 * BlockService process or HttpListener endpoints built in the test, plus the block-size choice and
 * the URL escaping helpers. Before uploading, each upload test sets the RESTService_BlockService
 * environment variable to a loopback address and gives the static Program.uploadSongIPCSender a
 * fresh IPCServer. Both are process-wide, which is why these tests stay in one class. Progress is
 * read back by connecting a plain named-pipe client to that server and decoding its
 * length-prefixed messages.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UploadTask;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The upload core as Program.Main joins it. One class, so the tests that set the service
    /// setting and Program.uploadSongIPCSender never run at once.
    /// </summary>
    public class UploadTests
    {
        static string LoopbackPrefix()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return string.Format("http://127.0.0.1:{0}/UploadBlocks.svc/", port);
        }

        [Fact]
        public void UploadsTheFileInBlocksAndReportsProgress()
        {
            string prefix = LoopbackPrefix();
            Process service = Process.Start(new ProcessStartInfo(Path.Combine(AppManagerTests.InstallFolder, "BlockService.exe"), prefix) { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                string filesLine;
                // BlockService prints the "files: " line only after its listener has started, so
                // reaching it means requests will be accepted. The line also names the folder
                // where assembled files go.
                while (!(filesLine = service.StandardOutput.ReadLine()).StartsWith("files: ")) { }
                Environment.SetEnvironmentVariable("RESTService_BlockService", prefix);

                string pipe = "uploadipcclienttest" + Guid.NewGuid().ToString("N");
                Program.uploadSongIPCSender = new IPCServer();
                Program.uploadSongIPCSender.Start("\\\\.\\pipe\\" + pipe);
                NamedPipeClientStream client = new NamedPipeClientStream(pipe);
                client.Connect(10000);
                // Connect can return before the server's listening thread has added the pipe to
                // its list, and a message sent in between would skip this client, so the test
                // waits until it is counted.
                Assert.True(SpinWait.SpinUntil(() => Program.uploadSongIPCSender.TotalConnectedClients == 1, 10000));
                ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
                new Thread(() =>
                {
                    byte[] length = new byte[4];
                    // Each message is a 4-byte length, read with BitConverter in machine byte
                    // order as IPCServer writes it, followed by the body. The body loop repeats
                    // because one Read may return fewer bytes than asked. The thread ends when a
                    // length read does not return 4 bytes, as at pipe close.
                    while (client.Read(length, 0, 4) == 4)
                    {
                        byte[] message = new byte[BitConverter.ToInt32(length, 0)];
                        for (int read = 0; read < message.Length; )
                            read += client.Read(message, read, message.Length - read);
                        messages.Enqueue(Encoding.UTF8.GetString(message));
                    }
                }) { IsBackground = true }.Start();

                // Three blocks of the configured size, the last one short.
                string filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + " a&b+c!#%21.mp3");
                byte[] song = new byte[Configuration.CloudUploadBlockSize * 2 + 1000];
                // A fixed seed gives the same bytes on every run.
                new Random(1).NextBytes(song);
                File.WriteAllBytes(filePath, song);

                ManualResetEvent completed = new ManualResetEvent(false);
                UploadTaskInitData initData = new UploadTaskInitData { FilePath = filePath, Token = "t", UserID = "u1", DeviceID = "d1", AppBuildVersion = "1", SongHash = "h", SongID = "s1" };
                REST_UploadManager manager = new REST_UploadManager(initData, File.OpenRead(filePath));
                manager.UploadCompleted += (sender, args) => completed.Set();
                manager.Upload();

                Assert.True(completed.WaitOne(60000));
                string filesFolder = filesLine.Substring("files: ".Length);
                // The service folder is new for each run, and Complete writes one file per
                // finished upload, so Single holds only if exactly one upload was assembled. Equal
                // bytes also show that the blocks were joined in order.
                Assert.Equal(song, File.ReadAllBytes(Directory.GetFiles(filesFolder).Single()));
                Directory.Delete(filesFolder, true);
                // BlockService takes Size from the assembled file's length and echoes Filename
                // from the decoded query string. So the name with &, +, ! and % surviving intact
                // shows it was escaped correctly on the way.
                Assert.Equal(song.Length.ToString(), manager.webUploadResponse.NewItem.Size);
                Assert.Equal(Path.GetFileName(filePath), manager.webUploadResponse.NewItem.Filename);
                Assert.True(SpinWait.SpinUntil(() => messages.Contains("percentage:100"), 10000));
                File.Delete(filePath);
            }
            finally
            {
                // Inside finally, so a failing assertion does not leave BlockService running and
                // holding its port.
                service.Kill();
            }
        }

        [Fact]
        public void FailsWhenTheServiceCannotBeReached()
        {
            // A free port with nothing listening, so every connection is refused.
            Environment.SetEnvironmentVariable("RESTService_BlockService", LoopbackPrefix());
            string filePath = Path.GetTempFileName();
            File.WriteAllBytes(filePath, new byte[1000]);

            ManualResetEvent failed = new ManualResetEvent(false);
            UploadTaskInitData initData = new UploadTaskInitData { FilePath = filePath };
            REST_UploadManager manager = new REST_UploadManager(initData, File.OpenRead(filePath));
            manager.UploadFailed += (sender, args) => failed.Set();
            manager.Upload();

            // WaitOne(0) does not wait: UploadFailed must already have fired before Upload
            // returned.
            Assert.True(failed.WaitOne(0));
            Assert.Null(manager.webUploadResponse);
            manager.Dispose();
            File.Delete(filePath);
        }

        [Fact]
        public void RetriesAFailedBlockAndAnAssembleCallThatCannotConnect()
        {
            string prefix = LoopbackPrefix(), completePrefix = LoopbackPrefix();
            HttpListener service = new HttpListener(), completeService = new HttpListener();
            service.Prefixes.Add(prefix);
            completeService.Prefixes.Add(completePrefix);
            service.Start();
            Environment.SetEnvironmentVariable("RESTService_BlockService", prefix);
            // The fake service answers the credentials request and switches the environment
            // variable to completePrefix before replying. It then fails the first block PUT with
            // 500 and accepts the second, so the manager must resend the single block of this
            // 1000-byte file. The assemble service starts only a second later, so early assemble
            // calls cannot connect and must be retried until one is answered.
            new Thread(() =>
            {
                // The assemble call goes to a service that is not listening yet.
                HttpListenerContext context = service.GetContext();
                Environment.SetEnvironmentVariable("RESTService_BlockService", completePrefix);
                // Close with a byte array writes that body and ends the response; false makes it
                // do so before returning.
                context.Response.Close(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new UploadBufferCredentials { UploadID = "1", UploadURL = prefix + "upload?uploadid=1" })), false);
                for (int put = 0; put < 2; put++)
                {
                    context = service.GetContext();
                    context.Response.StatusCode = put == 0 ? 500 : 201;
                    context.Response.Close();
                }
                Thread.Sleep(1000);
                completeService.Start();
                context = completeService.GetContext();
                context.Response.Close(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new WebUploadResponse { NewItem = new CItem() })), false);
            }) { IsBackground = true }.Start();
            string filePath = Path.GetTempFileName();
            File.WriteAllBytes(filePath, new byte[1000]);

            ManualResetEvent completed = new ManualResetEvent(false);
            // A fresh, unstarted server has no clients, so progress sent through it goes nowhere
            // and nothing from another test is reused.
            Program.uploadSongIPCSender = new IPCServer();
            REST_UploadManager manager = new REST_UploadManager(new UploadTaskInitData { FilePath = filePath }, File.OpenRead(filePath));
            manager.UploadCompleted += (sender, args) => completed.Set();
            manager.Upload();

            Assert.True(completed.WaitOne(30000));
            service.Close();
            completeService.Close();
            File.Delete(filePath);
        }

        [Theory]
        [InlineData(1048575, 1)]
        [InlineData(1048576, 2)]
        [InlineData(31457279, 2)]
        [InlineData(31457280, 4)]
        public void BlockSizeGrowsWithTheFile(int fileLength, int times)
        {
            // SetLength gives a stream of the wanted length without writing data, and the
            // constructor alone sets the block size from it. The cases show one block size below
            // 1048576 bytes, twice that from 1048576 to 31457279, and four times that from
            // 31457280. For example, 1048575 gives times 1.
            MemoryStream file = new MemoryStream();
            file.SetLength(fileLength);

            Assert.Equal(Configuration.CloudUploadBlockSize * times, new REST_UploadManager(new UploadTaskInitData(), file)._UploadBlockSize);
        }

        [Fact]
        public void EncodeHTMLAndDecodeHTMLEscapeEachCharacterOnce()
        {
            // Each escape appears once, and "%2526" decodes in one pass to "%26", not on to "&".
            Assert.Equal("a%26b%2Fc", "a&b/c".EncodeHTML());
            Assert.Equal("a%21b%25", "a!b%".EncodeHTML());
            Assert.Equal("%26", Extensions.DecodeHTML("%2526"));
        }
    }
}
