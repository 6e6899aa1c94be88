using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;


namespace UploadTask
{
    /// <summary>
    /// Server end of a named pipe for IPCClient; each message goes to every connected client as a
    /// 4-byte length in machine byte order followed by that many bytes.
    /// </summary>
    public class IPCServer
    {
        // Public Properties
        public int TotalConnectedClients
        {
            get
            {
                lock (clients)
                    return clients.Count(client => client.IsConnected);
            }
        }

        // Private Fields
        private readonly List<NamedPipeServerStream> clients = new List<NamedPipeServerStream>();

        #region Start
        /// <summary>
        /// Returns at once; a background thread accepts every client that connects to the pipe.
        /// </summary>
        public void Start(string pipename)
        {
            // NamedPipeServerStream takes the bare name, without the \\.\pipe\ prefix
            string name = pipename.Substring(pipename.LastIndexOf('\\') + 1);
            Thread listenThread = new Thread(() => Listen(name))
                                  {
                                      IsBackground = true
                                  };
            listenThread.Start();
        }
        #endregion

        #region Listen
        private void Listen(string name)
        {
            while (true) {
                NamedPipeServerStream client = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                client.WaitForConnection();
                lock (clients)
                    clients.Add(client);
            }
        }
        #endregion

        #region SendMessage
        /// <summary>
        /// Writes the message to each connected client; the lock keeps the messages of several
        /// threads whole. A client whose pipe fails is dropped.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            lock (clients) {
                foreach (NamedPipeServerStream client in clients.ToArray()) {
                    try {
                        // Write the length prefix of the message
                        client.Write(BitConverter.GetBytes(message.Length), 0, 4);

                        // Write the actual message data
                        client.Write(message, 0, message.Length);
                        client.Flush();
                    } catch {
                        clients.Remove(client);
                        client.Dispose();
                    }
                }
            }
        }
        #endregion
    }
}
