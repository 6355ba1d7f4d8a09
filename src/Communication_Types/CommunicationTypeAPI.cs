using System;
using System.Collections.Generic;

namespace Server.Communication_Types
{
    /// <summary>
    /// Base of the links to a robot: serial port or remote access
    /// </summary>
    public abstract class CommunicationTypeAPI
    {
        /// <summary> Called with the bytes that arrive from the robot </summary>
        public Action<byte[]> Data_received;

        public abstract string Get_port_name();
        public abstract List<string> Get_ports_name();
        public abstract List<string> Get_available_port_names();
        public abstract bool Open(int retries, bool open_session);
        public abstract bool Close();
        public abstract bool Is_open();
        public abstract bool Send(byte[] data);

        public virtual void Update_port_parameters(string robot_serial, string station_name, int session_id, bool resume_session)
        {
        }
    }
}
