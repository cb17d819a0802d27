/*
 * Plays wave audio by sending MCI command strings through winmm, with each sound named by a
 * caller-chosen alias. Open must come before Play, and failures are recorded in LastError instead
 * of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TimeStop
{
    // Win32 MCI audio.
    internal static class Mci
    {
        /// <summary>
        /// Holds the last failing command with its nonzero code, or an exception message, and is
        /// never cleared on success.
        /// </summary>
        public static string LastError;

        [DllImport("winmm.dll", EntryPoint = "mciSendStringA", CharSet = CharSet.Ansi)]
        private static extern int mciSendString(string cmd, StringBuilder buf, int bufSize, IntPtr cb);

        private static int Send(string cmd)
        {
            try
            {
                var buf = new StringBuilder(256);
                int r = mciSendString(cmd, buf, buf.Capacity, IntPtr.Zero);
                if (r != 0)
                {
                    LastError = cmd + " -> " + r;
                }
                return r;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return -1;
            }
        }

        public static bool Open(string alias, string path, float volume)
        {
            // Closing first lets an alias be reopened.
            Send("close " + alias);
            // A quote would end the quoted file name early.
            if (path != null && path.IndexOf('"') >= 0) { return false; }
            if (Send("open \"" + path + "\" type waveaudio alias " + alias) != 0) { return false; }
            float v = volume;
            if (v < 0f) { v = 0f; }
            if (v > 1f) { v = 1f; }
            // Volume is clamped to 0..1 and scaled to 0..1000, so 0.75 becomes 750.
            Send("setaudio " + alias + " volume to " + ((int)Math.Round(v * 1000f)));
            return true;
        }

        public static bool Play(string alias)
        {
            // Rewinding first lets a finished clip replay from the beginning.
            if (Send("seek " + alias + " to start") != 0) { return false; }
            return Send("play " + alias) == 0;
        }

        public static void Close(string alias)
        {
            Send("close " + alias);
        }
    }
}
