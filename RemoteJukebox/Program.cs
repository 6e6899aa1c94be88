/*
 * Relays a command-line argument to the Style Jukebox player. With no arguments it exits. With the
 * single argument "restartstylejukebox" it waits until no Style Jukebox process remains, then
 * starts the player from its own folder. Any other first argument is sent over an IPC remoting
 * channel, starting the player first if it is not running.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;
using System.Windows.Forms;

namespace RemoteJukebox
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                return;
            }
            if (args.Length == 1 && args[0] == "restartstylejukebox")
            {
                //Дожидается завершения стиль-плеера и перезапускает его. 
                Process[] procs = Process.GetProcessesByName("Style Jukebox");
                // Polls every 250 ms with no timeout, so a player that never exits keeps this
                // process waiting.
                while (procs.Count() > 0)
                {
                    Thread.Sleep(250);
                    procs = Process.GetProcessesByName("Style Jukebox");
                }
                Process.Start(Application.StartupPath + @"\Style Jukebox.exe");
            }
            else
            {
                //Если стиль-плеер не открыт, открывает его и ждёт пол секунды, чтобы прогрузились объекты удалённого соединения
                Process[] procs = Process.GetProcessesByName("Style Jukebox");
                if (procs.Length == 0)
                {
                    Process.Start(Application.StartupPath + @"\Style Jukebox.exe");
                    Thread.Sleep(500);
                }
                //Устанавливаем соединение и отправляем сообщение в стиль-плеер
                PlaybackEngine.RemoteClass remoteObj = new PlaybackEngine.RemoteClass();
                IpcClientChannel _channel = new IpcClientChannel("StyleJukeboxAppRemoteConnection", null);
                _channel.IsSecured = true;
                ChannelServices.RegisterChannel(_channel, true);
                string serverurl = string.Format("ipc://{0}/{1}", "StyleJukeboxAppRemoteConnection", "StyleJukeboxAppRemoteConnection");
                remoteObj = (PlaybackEngine.RemoteClass)RemotingServices.Connect(typeof(PlaybackEngine.RemoteClass), serverurl);
                try
                {
                    // Only args[0] is sent. Setting the property on the proxy is the remote call,
                    // so connection failures show up here.
                    remoteObj.Message = args[0];
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());
                }
                // Ends the process right after the send or the error dialog.
                Process.GetCurrentProcess().Kill();
            }
        }
    }
}
