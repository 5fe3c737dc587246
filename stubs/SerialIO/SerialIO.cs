// Stand-in for the handheld's CFSerialClass serial library, which no registry serves: the members
// that VeldaNia calls, over the device that the setting COMn names (else /dev/ttySn-1), read by a
// background thread that queues what arrives and raises OnComm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CFSerialClass
{
    public static class SerialIO
    {
        public class SerialPort
        {
            public delegate void OnCommEventHandler();
            public event OnCommEventHandler OnComm;

            public int CommPort, BitRate, DataBits, StopBits;
            public bool RTSEnable, DTREnable, EnableOnComm;

            FileStream Device;
            readonly Queue<byte> Received = new Queue<byte>();

            public bool PortOpen
            {
                get { return Device != null; }
                set
                {
                    if (value && Device == null)
                    {
                        string path = Environment.GetEnvironmentVariable("COM" + CommPort) ?? "/dev/ttyS" + (CommPort - 1);
                        Device = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                        Thread reader = new Thread(Read);
                        reader.IsBackground = true;
                        reader.Start(Device);
                    }
                    else if (!value && Device != null)
                    {
                        Device.Close();
                        Device = null;
                    }
                }
            }

            public void Output(byte[] Data)
            {
                Device.Write(Data, 0, Data.Length);
                Device.Flush();
            }

            public int InBufferCount
            {
                get { lock (Received) return Received.Count; }
            }

            public byte[] InputArray()
            {
                lock (Received)
                {
                    byte[] data = Received.ToArray();
                    Received.Clear();
                    return data;
                }
            }

            void Read(object Stream)
            {
                byte[] buffer = new byte[64];
                int n;
                try
                {
                    while ((n = ((FileStream)Stream).Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (Received) for (int i = 0; i < n; i++) Received.Enqueue(buffer[i]);
                        if (EnableOnComm && OnComm != null) OnComm();
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
