// Stand-in for the player's remoting class, PlaybackEngine.RemoteClass: RemoteJukebox connects to
// it, and the player stand-in (stubs/Player) serves it.
using System;

namespace PlaybackEngine
{
    public class RemoteClass : MarshalByRefObject
    {
        private string message;

        /// <summary>
        /// The command sent by RemoteJukebox; setting it is where the player would act on it.
        /// </summary>
        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                Console.WriteLine("message: " + value);
            }
        }
    }
}
