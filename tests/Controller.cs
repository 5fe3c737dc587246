using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace VisualRenvorio.Tests
{
    // The controller's end of a raw pseudo-terminal; the port setting COM1 points the program at the other end.
    // It stays open: its reading thread would take the bytes of a later line that reused its handle.
    class Controller
    {
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);

        readonly FileStream Line, Held;
        readonly Queue<byte> Sent = new Queue<byte>();

        public Controller()
        {
            Line = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            int fd = (int)Line.SafeFileHandle.DangerousGetHandle();
            // grantpt and unlockpt must run before the slave named by ptsname can be opened.
            grantpt(fd);
            unlockpt(fd);
            string path = Marshal.PtrToStringAnsi(ptsname(fd));
            // Raw with no echo, so frames pass through unchanged and the program's own bytes are
            // not sent back to it.
            Process.Start("stty", "-F " + path + " raw -echo").WaitForExit();
            // Must be set before the program opens port 1, because the port reads COM1 only at
            // opening.
            Environment.SetEnvironmentVariable("COM1", path);
            Held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1); // without an open end, reading this one fails
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start();
        }

        void Read()
        {
            byte[] buffer = new byte[64];
            int n;
            try
            {
                while ((n = Line.Read(buffer, 0, buffer.Length)) > 0) lock (Sent) for (int i = 0; i < n; i++) Sent.Enqueue(buffer[i]);
            }
            catch (IOException) { }
        }

        // The next byte the program sends, while its messages are pumped; -1 when none comes in time.
        public int Next(int Milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < Milliseconds)
            {
                lock (Sent) if (Sent.Count > 0) return Sent.Dequeue();
                // DoEvents lets the form's handlers run on this thread while waiting.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return -1;
        }

        public void Answer(byte[] Data)
        {
            Line.Write(Data, 0, Data.Length);
            Line.Flush();
        }

        // A 48-byte frame with header 0xAA 0x55, the given (offset, value) pairs and its checksum.
        public static byte[] Frame(params int[] Bytes)
        {
            byte[] frame = new byte[48];
            frame[0] = 0xAA;
            frame[1] = 0x55;
            // Bytes come in (offset, value) pairs, and each value keeps only its low 8 bits.
            for (int i = 0; i < Bytes.Length; i += 2) frame[Bytes[i]] = (byte)Bytes[i + 1];
            // Byte addition wraps, so the checksum is the sum mod 256. A frame holding just the
            // header gets 0xAA + 0x55 = 0xFF.
            for (int i = 0; i < 47; i++) frame[47] += frame[i];
            return frame;
        }
    }
}
