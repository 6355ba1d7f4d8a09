using System;
using System.Collections.Generic;

namespace Server.Communication_Types
{
    /// <summary>
    /// Remote access link to a robot through the relay server
    /// </summary>
    public class HttpClientDevice : CommunicationTypeAPI
    {
        public override string Get_port_name()
        {
            throw new NotImplementedException();
        }

        public override List<string> Get_ports_name()
        {
            throw new NotImplementedException();
        }

        public override List<string> Get_available_port_names()
        {
            throw new NotImplementedException();
        }

        public override bool Open(int retries, bool new_session)
        {
            throw new NotImplementedException();
        }

        public override bool Close()
        {
            throw new NotImplementedException();
        }

        public override bool Is_open()
        {
            throw new NotImplementedException();
        }

        public override bool Send(byte[] data)
        {
            throw new NotImplementedException();
        }

        public int Get_http_server_type()
        {
            throw new NotImplementedException();
        }

        public int Get_Session_id()
        {
            throw new NotImplementedException();
        }

        public void Set_client_setting(int http_server_type, int wait_time, int pull_interval)
        {
            throw new NotImplementedException();
        }
    }
}
