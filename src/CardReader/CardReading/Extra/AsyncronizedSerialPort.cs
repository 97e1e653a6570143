using System;
using System.IO.Ports;
using System.Threading;

namespace FensaRix.CardReader.CardReading.Extra
{
    public class AsyncronizedSerialPortDataRead : EventArgs
    {
        public readonly byte[] Data;

        public AsyncronizedSerialPortDataRead(byte[] data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// A serial port that opens and closes on another thread, pulsing the caller's mutex when
    /// done, and reads on a thread of its own, raising OnDataRead with each batch of bytes.
    /// </summary>
    public class AsyncronizedSerialPort
    {
        private readonly SerialPort Port;
        private Thread ReadThread;
        private volatile bool Reading;

        public event EventHandler OnDataRead;

        public AsyncronizedSerialPort()
        {
            Port = new SerialPort();
        }

        public AsyncronizedSerialPort(string portName, int baudRate)
        {
            Port = new SerialPort(portName, baudRate);
        }

        public bool DtrEnable
        {
            set { Port.DtrEnable = value; }
        }

        public bool RtsEnable
        {
            set { Port.RtsEnable = value; }
        }

        public bool IsOpen
        {
            get { return Port.IsOpen; }
        }

        public string PortName
        {
            get { return Port.PortName; }
        }

        public int BaudRate
        {
            get { return Port.BaudRate; }
        }

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public void Open(object mutex)
        {
            RunAndPulse(mutex, delegate
            {
                Port.ReadTimeout = 100;
                Port.Open();
                Reading = true;
                ReadThread = new Thread(ReadLoop) { IsBackground = true };
                ReadThread.Start();
            });
        }

        public void Close(object mutex)
        {
            // Called from a data handler, the read thread is in no read and ends when it returns.
            bool fromReadThread = Thread.CurrentThread == ReadThread;
            RunAndPulse(mutex, delegate
            {
                // The read thread ends before the port closes: a read still waiting on the closed
                // descriptor would otherwise take the bytes of the next port opened under its number.
                Reading = false;
                if (ReadThread != null && !fromReadThread)
                {
                    ReadThread.Join();
                }
                Port.Close();
            });
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Port.Write(buffer, offset, count);
        }

        private static void RunAndPulse(object mutex, ThreadStart action)
        {
            new Thread(delegate ()
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Log.Write(mutex, "Serial port: " + ex.Message);
                }
                lock (mutex)
                {
                    Monitor.Pulse(mutex);
                }
            }) { IsBackground = true }.Start();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[256];
            while (Reading)
            {
                int count;
                try
                {
                    count = Port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }

                EventHandler handler = OnDataRead;
                if (count > 0 && handler != null)
                {
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    handler(this, new AsyncronizedSerialPortDataRead(data));
                }
            }
        }
    }
}
