/*
 * Links the server to a robot through a relay over HTTP. Update_port_parameters sets the robot
 * serial, station and session. Open gets or resumes a session id and starts a background reader,
 * Send posts frames, and Close ends the session. The reader thread pulls replies and hands
 * non-empty ones to Data_received. Open and the reader share is_open and open_count, so each new
 * Open retires the previous reader. Set_client_setting switches between immediate pulls with a
 * pause and held pulls without one.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace Server.Communication_Types
{
    /// <summary>
    /// Remote access link to a robot through the relay server: frames are sent to the relay and the replies are pulled from it
    /// </summary>
    public class HttpClientDevice : CommunicationTypeAPI
    {
        const string RELAY_ADDRESS = "http://relay.example:8091/";
        /// <summary>
        /// One client is shared by every instance and every request, including the reader's pulls,
        /// and each request is bounded by a 5 second timeout.
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        string robot_serial;
        string station_name;
        int session_id;
        bool resume_session;
        /// <summary>
        /// Volatile because the reader thread polls it while Open and Close set it on other
        /// threads.
        /// </summary>
        volatile bool is_open;
        /// <summary>
        /// Each Open takes the next number. A reader keeps running only while its number is the
        /// latest, so an older reader ends at its next loop check.
        /// </summary>
        int open_count;

        /// <summary> 0: the relay answers a pull at once, 1: it holds the pull until data comes </summary>
        int http_server_type;
        int pull_interval = 100;

        /// <summary> How long to wait for the robot configuration through the relay </summary>
        public int Configuration_wait_time { get; private set; } = 1000;

        public override string Get_port_name()
        {
            return station_name;
        }

        public override List<string> Get_ports_name()
        {
            return new List<string> { station_name };
        }

        public override List<string> Get_available_port_names()
        {
            return Get_ports_name();
        }

        public override void Update_port_parameters(string robot_serial, string station_name, int session_id, bool resume_session)
        {
            this.robot_serial = robot_serial;
            this.station_name = station_name;
            this.session_id = session_id;
            this.resume_session = resume_session;
        }

        /// <summary> Open a session with the relay (or resume the saved one) and start pulling the robot's replies </summary>
        public override bool Open(int retries, bool open_session)
        {
            // With retries of 0 or less no attempt is made and false is returned.
            for (int attempt = 0; attempt < retries; attempt++)
            {
                try
                {
                    // A new session is requested when the caller asks for one or when no id is
                    // held yet; otherwise the held id is reused. The relay gets the held id only
                    // when resume_session is set, else 0. Its reply body is parsed as the new id,
                    // so a non-numeric reply throws and leads to a retry.
                    if (open_session || session_id == 0)
                    {
                        Dictionary<string, string> form = new Dictionary<string, string>
                        {
                            { "serial", robot_serial },
                            { "station", station_name },
                            { "session", (resume_session ? session_id : 0).ToString() }
                        };
                        session_id = int.Parse(Request(HttpMethod.Post, "open", new FormUrlEncodedContent(form)));
                    }
                    is_open = true;
                    int reader_number = Interlocked.Increment(ref open_count);
                    new Thread(() => Pull_incoming_data(reader_number)) { IsBackground = true, Name = "Relay reader" }.Start();
                    return true;
                }
                catch (Exception)
                {
                    Thread.Sleep(pull_interval);
                }
            }
            return false;
        }

        public override bool Close()
        {
            if (is_open)
            {
                // Cleared before the close request so the reader stops even if the request fails.
                // Failures are ignored and true is returned either way.
                is_open = false;
                try
                {
                    Request(HttpMethod.Post, "close?session=" + session_id, null);
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        public override bool Is_open()
        {
            return is_open;
        }

        public override bool Send(byte[] data)
        {
            try
            {
                if (!is_open)
                    return false;
                Request(HttpMethod.Post, "send?session=" + session_id, new ByteArrayContent(data));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public int Get_http_server_type()
        {
            return http_server_type;
        }

        public int Get_Session_id()
        {
            return session_id;
        }

        /// <summary> Change the relay settings, -1 keeps a setting </summary>
        public void Set_client_setting(int http_server_type, int wait_time, int pull_interval)
        {
            // For example, Set_client_setting(1, -1, 200) switches to held pulls, keeps the wait
            // time and sets the pull interval to 200.
            if (http_server_type != -1)
                this.http_server_type = http_server_type;
            if (wait_time != -1)
                Configuration_wait_time = wait_time;
            if (pull_interval != -1)
                this.pull_interval = pull_interval;
        }

        static string Request(HttpMethod method, string path, HttpContent content)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, RELAY_ADDRESS + path) { Content = content })
            using (HttpResponseMessage response = client.Send(request))
            {
                // Throws on a non-success status, so callers handle it in the same catch blocks as
                // a network failure.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary> Pull the robot's replies from the relay while the session is open </summary>
        void Pull_incoming_data(int reader_number)
        {
            while (is_open && reader_number == open_count)
            {
                try
                {
                    // With held pulls the wait parameter is ten pull intervals, so 100 gives
                    // wait=1000; immediate pulls send wait=0.
                    int wait_time = http_server_type == 1 ? pull_interval * 10 : 0;
                    using (HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Get, RELAY_ADDRESS + "pull?session=" + session_id + "&wait=" + wait_time)))
                    {
                        byte[] data = response.Content.ReadAsByteArrayAsync().Result;
                        if (response.IsSuccessStatusCode && data.Length > 0)
                            Data_received?.Invoke(data);
                    }
                }
                catch (Exception)
                {
                    // On failure it pauses and skips the later pause, so a failing relay is
                    // retried once per pull interval.
                    Thread.Sleep(pull_interval);
                    continue;
                }
                if (http_server_type != 1)
                    Thread.Sleep(pull_interval);
            }
        }
    }
}
