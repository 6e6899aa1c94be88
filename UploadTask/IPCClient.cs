/*
 * Connects as a client to an existing named pipe and exchanges messages, each framed by a 4-byte
 * length prefix in BitConverter's native byte order. Connect opens the handle and starts a
 * background thread running Read. Read creates the FileStream that SendMessage also writes to,
 * then raises MessageReceived on that thread for each complete message. When the server closes the
 * pipe or a read fails, Read closes everything and raises ServerDisconnected, while Disconnect
 * closes things from the caller's side and suppresses that event.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;


namespace UploadTask
{
    public class IPCClient
    {
        // Public Properties
        public bool Connected { get; private set; }
        public string PipeName { get; private set; }

        // Public Events
        public delegate void MessageReceivedHandler(byte[] message);
        public delegate void ServerDisconnectedHandler();
        public event MessageReceivedHandler MessageReceived;
        public event ServerDisconnectedHandler ServerDisconnected;

        // Private Constants
        private const int BUFFER_SIZE = 4096;

        // Private Fields
        private FileStream stream;
        private SafeFileHandle handle;
        private Thread readThread;

        #region CreateFile
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string pipeName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplate);
        #endregion

        #region Connect
        public void Connect(string pipename)
        {
            if (Connected)
                throw new Exception("Already connected to pipe server.");

            PipeName = pipename;
            // Share mode 0 opens the pipe without sharing. If the pipe cannot be opened, the
            // handle is invalid and Connect returns without throwing while Connected stays false,
            // so callers must check Connected.
            handle = CreateFile(PipeName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (handle.IsInvalid)
                return;

            Connected = true;
            readThread = new Thread(Read)
                         {
                             IsBackground = true
                         };
            // SendMessage writes to the stream that Read creates on this thread, so a send issued
            // before that happens fails and goes through the retry path.
            readThread.Start();
        }
        #endregion

        #region Disconnect
        public void Disconnect()
        {
            if (!Connected)
                return;

            // Connected is cleared before closing, so the read thread skips its cleanup and the
            // ServerDisconnected event when its pending read fails.
            Connected = false;
            PipeName = null;
            if (stream != null)
                stream.Close();
            handle.Close();
            stream = null;
            handle = null;
        }
        #endregion

        #region Read
        private void Read()
        {
            // Create a FileStream using the file handle so we can do async I/O
            stream = new FileStream(handle, FileAccess.ReadWrite, BUFFER_SIZE, true);

            // Create a read buffer to use in our reads
            byte[] readBuffer = new byte[BUFFER_SIZE];

            // Loop reading each message until the server closes the pipe
            while (true) {
                int totread = 0;
                using (MemoryStream ms = new MemoryStream()) {
                    try {
                        int toread = stream.Read(readBuffer, 0, 4);
                        if (toread == 0) {
                            break;
                        }

                        // The prefix gives the body length, and the body is read in chunks of at
                        // most 4096 bytes, so a 10000-byte message takes reads of 4096, 4096 and
                        // 1808 bytes, or more reads if the pipe returns less.
                        toread = BitConverter.ToInt32(readBuffer, 0);
                        do {
                            int read = stream.Read(readBuffer, 0, Math.Min(toread - totread, BUFFER_SIZE));
                            // A zero-byte read before the body is complete, which includes a
                            // zero-length message, throws and ends the loop as a disconnect.
                            if (read == 0)
                                throw new EndOfStreamException();
                            ms.Write(readBuffer, 0, read);
                            totread += read;
                        } while (totread < toread);
                    } catch {
                        break;
                    }

                    if (totread == 0) {
                        break;
                    }

                    // Invoke the EventHandler with the read data
                    if (MessageReceived!=null)
                        MessageReceived(ms.ToArray());
                }
            }

            // This cleanup runs only when the server side ended the connection; errors while
            // closing are ignored so the disconnect event is still raised.
            if (Connected) {
                try {
                    if (stream != null)
                        stream.Close();
                    if (handle != null)
                        handle.Close();
                    stream = null;
                    handle = null;
                    Connected = false;
                    PipeName = null;
                } catch {
                }

                // Invoke Disconnected event
                if (ServerDisconnected!=null)
                    ServerDisconnected();
            }
        }
        #endregion

        #region SendMessage
        public bool SendMessage (byte[] message)
        {
            return SendMessage(message, 0);
        }

        // Sends a message to the server over a named pipe
        private bool SendMessage(byte[] message, int Retries)
        {
            try {
                // Write the length prefix of the message
                stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
                
                // Write the actual message data
                stream.Write(message, 0, message.Length);

                // Flush the buffer to ensure the message is written to the pipe
                stream.Flush();
                return true;
            } catch {
                Thread.Sleep(250);
                // Up to four retries follow the first attempt, each after a 250 ms pause, so a
                // failing send returns false after five tries and about 1.25 seconds.
                if (Retries < 4)
                    return SendMessage(message, Retries + 1);
                return false;
            }
        }
        #endregion

        #region Constants
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        #endregion
    }
}
