/*
 * Send queues MCI command strings for winmm's mciSendString, and on the first call starts one
 * background STA thread that runs them in the order they were added. Failures are logged with
 * winmm's error text, except for "close " commands, and only the first 20.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StreetsOfLS.Core
{
    /// <summary>
    /// MCI commands are queued and sent from a thread of their own, so a slow command doesn't hold
    /// up the caller.
    /// </summary>
    public static class Audio
    {
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern int mciSendString(string command, StringBuilder ret, int retLength, IntPtr callback);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern bool mciGetErrorString(int error, StringBuilder buffer, int length);

        static readonly BlockingCollection<string> queue = new BlockingCollection<string>();
        static Thread thread;
        static int errorsLogged;

        public static void Send(string command)
        {
            // The worker is created on the first Send; as a background thread it won't keep the
            // process alive on exit.
            if (thread == null)
            {
                thread = new Thread(Run) { IsBackground = true, Name = "StreetsOfLS audio" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            queue.Add(command);
        }

        static void Run()
        {
            // GetConsumingEnumerable blocks while the queue is empty, so the thread sleeps instead
            // of spinning between commands.
            foreach (string command in queue.GetConsumingEnumerable())
            {
                // Passing a null buffer with length zero asks for no return string; only the error
                // code is used.
                int err = mciSendString(command, null, 0, IntPtr.Zero);
                // The cap of 20 stops a command that fails every time from flooding the log.
                if (err != 0 && !command.StartsWith("close ") && errorsLogged < 20)
                {
                    errorsLogged++;
                    var msg = new StringBuilder(256);
                    mciGetErrorString(err, msg, msg.Capacity);
                    Log.Write("Audio: \"" + command + "\" failed (" + err + "): " + msg);
                }
            }
        }
    }
}
