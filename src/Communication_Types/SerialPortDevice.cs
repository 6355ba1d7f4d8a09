using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Server.Communication_Types
{
    /// <summary>
    /// Robot link over a serial port
    /// </summary>
    public class SerialPortDevice : CommunicationTypeAPI
    {
        const int BAUD_RATE = 115200;
        const int READ_TIMEOUT = 100;

        readonly SerialPort serial_port = new SerialPort { BaudRate = BAUD_RATE, ReadTimeout = READ_TIMEOUT };
        int open_count;

        /// <summary> Port to open, can be changed while the port is closed </summary>
        public string Port_name
        {
            get { return serial_port.PortName; }
            set { serial_port.PortName = value; }
        }

        public override string Get_port_name()
        {
            return serial_port.PortName;
        }

        public override List<string> Get_ports_name()
        {
            return SerialPort.GetPortNames().ToList();
        }

        /// <summary> Ports that are free to open, and the port in use </summary>
        public override List<string> Get_available_port_names()
        {
            return Get_ports_name().Where(port_name => (port_name == Get_port_name() && Is_open()) || Can_open(port_name)).ToList();
        }

        static bool Can_open(string port_name)
        {
            try
            {
                using (SerialPort port = new SerialPort(port_name))
                    port.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary> Open the port, the last failure is thrown </summary>
        public override bool Open(int retries, bool open_session)
        {
            for (int attempt = 1; !serial_port.IsOpen; attempt++)
            {
                try
                {
                    serial_port.Open();
                }
                catch (Exception) when (attempt < retries)
                {
                    Thread.Sleep(READ_TIMEOUT);
                }
            }
            int reader_number = Interlocked.Increment(ref open_count);
            new Thread(() => Read_incoming_data(reader_number)) { IsBackground = true, Name = "Serial port reader" }.Start();
            return true;
        }

        public override bool Close()
        {
            try
            {
                serial_port.Close();
            }
            catch (Exception)
            {
            }
            return !serial_port.IsOpen;
        }

        public override bool Is_open()
        {
            return serial_port.IsOpen;
        }

        public override bool Send(byte[] data)
        {
            try
            {
                lock (serial_port)
                    serial_port.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary> Reads until the port is closed or opened again by a newer reader </summary>
        void Read_incoming_data(int reader_number)
        {
            byte[] buffer = new byte[1024];
            while (serial_port.IsOpen && reader_number == open_count)
            {
                try
                {
                    int count = serial_port.Read(buffer, 0, buffer.Length);
                    Data_received?.Invoke(buffer.Take(count).ToArray());
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    // The port is gone: close it so that the next search opens it again
                    if (reader_number == open_count)
                        Close();
                }
            }
        }
    }
}
