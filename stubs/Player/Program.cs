// Stand-in for the music player that AppManager watches, RemoteJukebox talks to and that starts
// UploadTask; it is not the player. It only does what those three programs need of it.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UploadTask;

namespace Player
{
    class Program
    {
        // The executable's own folder; a bundle's base directory is the working directory instead.
        static readonly string AppFolderPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        static void Main(string[] args)
        {
            string closedFile = Path.Combine(AppFolderPath, "closed.data");
            File.Delete(closedFile);

            // Served the way RemoteJukebox connects: secured IPC, the object published under the
            // channel's own name.
            try
            {
                ChannelServices.RegisterChannel(new IpcServerChannel("StyleJukeboxAppRemoteConnection"), true);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(PlaybackEngine.RemoteClass), "StyleJukeboxAppRemoteConnection", WellKnownObjectMode.Singleton);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetBaseException().Message);
            }

            if (args.Length == 2 && args[0] == "upload")
                Upload(args[1]);

            // A line entered is a normal close; without console input it runs until it is ended.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            File.WriteAllText(closedFile, string.Empty);
        }

        /// <summary>
        /// The player's part of an upload: UploadTask reads the start data from the player's pipe
        /// server and answers through a pipe server of its own.
        /// </summary>
        static void Upload(string filePath)
        {
            string ipcChannelCode = new Random().Next(100000, 999999).ToString();
            IPCServer initDataSender = new IPCServer();
            initDataSender.Start(string.Format("\\\\.\\pipe\\uploadipcserver{0}", ipcChannelCode));
            // Mono starts a managed exe with the running executable, which in a bundle is the
            // player itself, so there Mono is named.
            string uploadTask = Path.Combine(AppFolderPath, "UploadTask.exe");
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("mono", string.Format("\"{0}\" {1}", uploadTask, ipcChannelCode));
            else
                Process.Start(uploadTask, ipcChannelCode);

            bool connected = TimeoutLoop.WhileTimeout(() => { return initDataSender.TotalConnectedClients == 0; },
                                                      TimeSpan.FromSeconds(50), () => { Thread.Sleep(50); }, 50);
            if (!connected)
            {
                Console.WriteLine("UploadTask did not connect");
                return;
            }

            ManualResetEvent lastMessage = new ManualResetEvent(false);
            IPCClient responseReceiver = new IPCClient();
            responseReceiver.MessageReceived += (message) =>
            {
                string text = Encoding.UTF8.GetString(message);
                Console.WriteLine(text);
                if (!text.StartsWith("percentage:") && text != "processing")
                    lastMessage.Set();
            };
            string pipename = string.Format("\\\\.\\pipe\\uploadipcclient{0}", ipcChannelCode);
            connected = TimeoutLoop.WhileTimeout(() => { return !responseReceiver.Connected; },
                                                 TimeSpan.FromSeconds(50), () => { responseReceiver.Connect(pipename); }, 100);
            if (!connected)
            {
                Console.WriteLine("could not connect to UploadTask");
                return;
            }

            // Sign-in is not rebuilt: token, user and device are made up here.
            UploadTaskInitData initData = new UploadTaskInitData
            {
                FilePath = Path.GetFullPath(filePath),
                Token = "token" + ipcChannelCode,
                UserID = "user1",
                DeviceID = Environment.MachineName,
                AppBuildVersion = "1.0",
                FileFormat = Path.GetExtension(filePath).TrimStart('.'),
                SongHash = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(filePath))).Replace("-", "").ToLowerInvariant(),
                SongID = Guid.NewGuid().ToString("N")
            };
            initDataSender.SendMessage(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(initData)));
            lastMessage.WaitOne();
        }
    }
}
