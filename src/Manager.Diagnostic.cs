/*
 * Manager's static constructor starts two background threads, each gated by its own
 * ManualResetEvent. The connection thread either searches ports for a robot or runs periodic tasks
 * (telemetry, analog data, connection checks), each firing once its stopwatch passes its interval.
 * The background thread handles the network check, the full settings read, file downloads and
 * programmer extraction. The Robot_* setters share one convention for the time argument: -1
 * restores the default interval, 0 runs the action once right away and keeps the interval, and any
 * other value becomes the new interval. Set_robot_type changes the connected state, the search
 * flag and the API class together.
 */
using static GlobalVariables;
using Server.Device_Types;
using Server.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Server
{
    public static partial class Manager
    {
        /// <summary>
        /// Holds answers per API message id. Code here reads [message id].api_parameters[...], so
        /// an entry must exist for an id before it is read.
        /// </summary>
        public static List<ResponseInfoType> Response_info = new List<ResponseInfoType>();

        /// <summary>
        /// Set_robot_type compares this with the connected robot's mainboard serial. While it is
        /// null, that comparison is skipped.
        /// </summary>
        public static string last_mainboard_serial;

        /// <summary>
        /// received event when check description returned<para></para>
        /// </summary>
        public static AutoResetEvent Api_params_returned = new AutoResetEvent(true);
        /// <summary>
        /// Device APIs registered through Add_new_device. Several methods read the connection type
        /// from Devices[0] and expect it to be the robot.
        /// </summary>
        public static List<DeviceTypeAPI> Devices = new List<DeviceTypeAPI>();
        public static Stopwatch Debuger_stopwatch = new Stopwatch();

        /// <summary>
        /// Timeouts in ms. The 200 ms value is the per-attempt wait for EEPROM parameters and
        /// analog data. The 500 ms value serves telemetry, strings and miscellaneous requests. The
        /// 1000 ms value paces programmer progress polls and zip extraction attempts.
        /// </summary>
        public const int TIME_FOR_ROBOT_RESPONSE = 200;
        public const int SHORT_TIME_FOR_ROBOT_RESPONSE = 500;
        public const int LONG_TIME_FOR_ROBOT_RESPONSE = 1000;
        /// <summary>
        /// Number of probing rounds Robot_lost_connection makes before it declares the robot gone.
        /// </summary>
        public const int MAX_LOST_CONNECTION_TO_ROBOT = 7;

        /// <summary>
        /// Intervals in ms: a connection check every 2000 ms while connected (the same for remote
        /// access) and every 150 ms while disconnected, keep-alive every 10 s, a sleep-counter
        /// reset every 120 s, and telemetry and analog data every 200 ms.
        /// </summary>
        const int ROBOT_CHECK_CONNECTION_ROBOT_CONNECTED_DEFAULT_TIME = 2000;
        const int ROBOT_CHECK_CONNECTION_ROBOT_CONNECTED_DEFAULT_TIME_REMOTE_ACCESS = 2000;
        const int ROBOT_CHECK_CONNECTION_ROBOT_DISCONNECTED_DEFAULT_TIME = 150;
        const int ROBOT_CONNRCTOR_KEEP_ALIVE_DEFAULT_TIME = 10000;
        const int ROBOT_RESET_SLEEP_COUNTER_DEFAULT_TIME = 120000;
        const int ROBOT_TELEMETRY_DEFAULT_TIME = 200;
        const int ROBOT_ANALOG_DATA_DEFAULT_TIME = 200;

        /// <summary>
        /// Ports the search tries in order. The static constructor seeds it with the last used
        /// port.
        /// </summary>
        static List<string> Search_robot_com_ports;

        /// <summary>
        /// <para>Allow to search robot </para>
        /// </summary>
        public static bool Search_robot_enable = false;

        /// <summary>
        /// <para>Allow to communicate with robot</para>
        /// </summary>
        public static bool Robot_connection_enable = false;

        /// <summary>
        /// Both start false, so periodic telemetry and analog reads stay off until a setter enables
        /// them.
        /// </summary>
        public static bool Robot_telemetry_enable;
        public static bool Robot_analog_data_enable;

        public static bool Robot_get_eeprom_params_enable = false;
        public static bool Robot_get_eeprom_strings_enable = false;

        public static bool Robot_get_setting_enable = false;
        public static bool Robot_get_debug_enable = false;

        /// <summary>
        /// <para>Check_connection_time in miliseconds.</para>
        /// <para>Set to -1 to use connected\disconnected default times</para>
        /// </summary>
        public static int Robot_Check_connection_time = ROBOT_CHECK_CONNECTION_ROBOT_CONNECTED_DEFAULT_TIME;
        public static int Robot_connector_keep_alive_time = ROBOT_CONNRCTOR_KEEP_ALIVE_DEFAULT_TIME;
        public static int Robot_reset_sleep_counter_time = ROBOT_RESET_SLEEP_COUNTER_DEFAULT_TIME;
        public static int Robot_telemetry_time;
        public static int Robot_analog_data_time;
        /// <summary>
        /// Each stopwatch paces one periodic task: the task runs when its elapsed time reaches the
        /// interval, and the watch restarts.
        /// </summary>
        static Stopwatch check_connection_stopwatch = new Stopwatch();
        static Stopwatch keep_alive_connector_connection_stopwatch = new Stopwatch();
        static Stopwatch reset_sleep_counter_stopwatch = new Stopwatch();
        static Stopwatch telemetry_connection_stopwatch = new Stopwatch();
        static Stopwatch analog_reading_connection_stopwatch = new Stopwatch();

        public static bool Robot_connector_keep_alive_enable = false;
        public static bool Robot_reset_sleep_counter_enable = false;

        static int robot_lost_connection = 0;
        /// <summary>
        /// Cached debug bitmap. It is read from EEPROM after connecting and resent by
        /// Robot_debug_enable.
        /// </summary>
        public static uint robot_debug_bitmap = 0;

        /// <summary>
        /// The background thread waits in a 300 ms sleep loop until Client_up sets this flag.
        /// </summary>
        public static bool client_up = false;

        /// <summary>
        /// A set event lets its thread run; a reset event blocks the thread at the top of its next
        /// loop pass.
        /// </summary>
        static ManualResetEvent Robot_connection_thread_pause_event;
        static ManualResetEvent Robot_backgrond_thread_pause_event;
        static Thread Connection_handler_thread;
        static Thread Background_tasks_handler_thread;

        static Manager()
        {
            Thread.CurrentThread.Name = "Manager Main thread";

            // Both are background threads, so they do not keep the process alive on exit.
            Connection_handler_thread = new Thread(() => Connection_handler()) { IsBackground = true, Name = "Manager connection thread" };
            Connection_handler_thread.Start();
            Background_tasks_handler_thread = new Thread(() => Background_tasks_handler()) { IsBackground = true, Name = "Manager Background thread" };
            Background_tasks_handler_thread.Start();

            // The connection event is reset, so the connection thread stays blocked until
            // Client_up, Close_com_port(false) or Robot_enable_periodic_communication(true) sets
            // it. The background event starts set.
            Robot_connection_thread_pause_event = new ManualResetEvent(true);
            Robot_backgrond_thread_pause_event = new ManualResetEvent(true);
            Robot_connection_thread_pause_event.Reset();

            // Must run before the next line, which reads element 0 of Last_used_com_ports; this
            // call makes sure that element exists.
            Check_for_user_setting_exist();
            Search_robot_com_ports = new List<string>() { Server.Properties.Settings.Default.Last_used_com_ports[0] };
            Create_local_Files();
            Load_dealer_info();
            Server_settings = Get_server_settings_info();
        }

        #region Robot Communication Settings

        public static void Robot_check_connection(bool check_connection_enable, int check_connection_time = -1)
        {
            // The enable flag is stored in every case. -1 picks the interval from the state: 2000
            // ms while connected (serial or remote access) and 150 ms while disconnected. 0 probes
            // the robot once with a 500 ms wait and marks it disconnected if no type comes back,
            // leaving the interval unchanged. Any other value becomes the interval.
            Robot_connection_enable = check_connection_enable;
            if (check_connection_time == -1)
            {
                if (Robot_info.Is_connected)
                {
                    if (Robot_api.Get_robot_connection_type() == ConnectionType.Http_client)
                        Robot_Check_connection_time = ROBOT_CHECK_CONNECTION_ROBOT_CONNECTED_DEFAULT_TIME_REMOTE_ACCESS;
                    else
                        Robot_Check_connection_time = ROBOT_CHECK_CONNECTION_ROBOT_CONNECTED_DEFAULT_TIME;
                }
                else
                    Robot_Check_connection_time = ROBOT_CHECK_CONNECTION_ROBOT_DISCONNECTED_DEFAULT_TIME;
            }
            else if (check_connection_time == 0)
            {
                if (Robot_api.Robot_get_configuration(true, SHORT_TIME_FOR_ROBOT_RESPONSE) == RobotType.None)
                {
                    Set_robot_type(RobotType.None);
                }
            }
            else
                Robot_Check_connection_time = check_connection_time;
        }

        public static void Robot_enable_periodic_communication(bool robot_communication_disable)
        {
            // true sets the event, so the connection thread runs; false resets it, so the thread
            // blocks.
            if (robot_communication_disable)
                Robot_connection_thread_pause_event.Set();
            else
                Robot_connection_thread_pause_event.Reset();
        }

        public static void Robot_enable_keep_alive(bool connector_keep_alive_enable, int connector_keep_alive_time = -1)
        {
            // -1 restores the 10 s default, and 0 sends one keep-alive right away with argument 0.
            // The enable flag is stored in every case.
            Robot_connector_keep_alive_enable = connector_keep_alive_enable;
            if (connector_keep_alive_time == -1)
                Robot_connector_keep_alive_time = ROBOT_CONNRCTOR_KEEP_ALIVE_DEFAULT_TIME;
            else if (connector_keep_alive_time == 0)
                Robot_api.Robot_connector_keep_alive(0);
            else
                Robot_connector_keep_alive_time = connector_keep_alive_time;
        }

        public static void Robot_reset_sleep_counter(bool reset_sleep_enable, int reset_sleep_time = -1)
        {
            // Same convention: -1 gives 120 s, and 0 sends one sleep-counter reset right away.
            Robot_reset_sleep_counter_enable = reset_sleep_enable;
            if (reset_sleep_time == -1)
                Robot_reset_sleep_counter_time = ROBOT_RESET_SLEEP_COUNTER_DEFAULT_TIME;
            else if (reset_sleep_time == 0)
                Robot_api.Robot_reset_sleep_counter(0);
            else
                Robot_reset_sleep_counter_time = reset_sleep_time;
        }

        public static void Robot_enable_telemetry(bool? telemetry_enable = null, int telemetry_time = -1)
        {
            // A null enable leaves the periodic flag as it is, so the call only changes the
            // interval or, with 0, fetches telemetry once.
            if (telemetry_enable.HasValue)
                Robot_telemetry_enable = telemetry_enable.Value;

            if (telemetry_time == -1)
                Robot_telemetry_time = ROBOT_TELEMETRY_DEFAULT_TIME;
            else if (telemetry_time == 0)
                Get_robot_telemetry();
            else
                Robot_telemetry_time = telemetry_time;
        }

        public static void Robot_enable_analog_data(bool analog_data_enable, int analog_data_time = -1)
        {
            // 0 reads analog data once right away and waits for the answer on the calling thread.
            Robot_analog_data_enable = analog_data_enable;
            if (analog_data_time == -1)
                Robot_analog_data_time = ROBOT_ANALOG_DATA_DEFAULT_TIME;
            else if (analog_data_time == 0)
                Get_robot_analog_data();
            else
                Robot_analog_data_time = analog_data_time;
        }

        public static void Robot_enable_get_settings()
        {
            // The background loop runs the full settings read on its next pass and then clears the
            // flag.
            Robot_get_setting_enable = true;
            Robot_backgrond_thread_pause_event.Set();
        }

        public static void Robot_debug_enable(bool robot_get_debug_enable)
        {
            // Ignored while disconnected. Turning debug on resends the cached bitmap; turning it
            // off sends zero.
            if (Robot_info.Is_connected)
            {
                Robot_get_debug_enable = robot_get_debug_enable;
                if (robot_get_debug_enable)
                    Set_robot_debug_misc_bitmap(robot_debug_bitmap);
                else
                    Robot_api.Robot_set_debug_misc_bitmap(0, 0);
            }
        }

        #endregion

        #region Robot Handle


        /// <summary>
        /// Connection handler - Communication and search mechnisem
        /// </summary>
        static void Connection_handler()
        {
            while (true)
            {
                // Runs forever on its own thread. Each pass first waits on the pause event, then
                // either searches for a robot or, when not searching, runs the periodic tasks
                // whose intervals have passed.
                Robot_connection_thread_pause_event.WaitOne();

                #region Search Robot
                if (Search_robot_enable)
                {
                    foreach (var device in Devices)
                    {
                        switch (device.Connection_type)
                        {
                            case ConnectionType.Serial_port:
                                // With all_ports, the candidate list is rebuilt on each pass, with
                                // last used ports first.
                                if (Saerch_mode == SearchRobotComPortMode.all_ports)
                                {
                                    Get_Comport_list();
                                }

                                foreach (var com_port in Search_robot_com_ports)
                                {
                                    #region Search Robot
                                    try
                                    {
                                        // Set_robot_type is called even for None, so a port
                                        // without a robot keeps the state disconnected. The first
                                        // port that answers locks the search to it, becomes the
                                        // most recent port in settings and starts communication;
                                        // break then leaves the port loop.
                                        RobotType founded_robot_type = Robot_api.Find_robot(com_port);
                                        Set_robot_type(founded_robot_type);

                                        if (founded_robot_type != RobotType.None)
                                        {
                                            Saerch_mode = SearchRobotComPortMode.singel_port;
                                            Search_robot_com_ports = new List<string> { com_port };
                                            Update_setting_last_com();
                                            Start_robot_communication();
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A port that throws is logged as disconnected, and the
                                        // search continues with the next port.
                                        Set_robot_type(RobotType.None);
                                        Search_robot_enable = true;
                                        Robot_info.Is_connected = false;
                                        Catch_exception(ex, MethodBase.GetCurrentMethod().Name);
                                    }
                                    #endregion

                                }
                                break;
                            case ConnectionType.Http_client:
                                try
                                {
                                    // Over HTTP there is no port to scan, so Find_robot is called
                                    // once per pass. Its break leaves the switch, not the device
                                    // loop.
                                    RobotType founded_robot_type = Robot_api.Find_robot("");
                                    Set_robot_type(founded_robot_type);

                                    if (founded_robot_type != RobotType.None)
                                    {
                                        Start_robot_communication();
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Set_robot_type(RobotType.None);
                                    Search_robot_enable = true;
                                    Robot_info.Is_connected = false;
                                    Catch_exception(ex, MethodBase.GetCurrentMethod().Name);
                                    break;
                                }
                                break;
                        }
                    }

                }
                #endregion

                #region Telemetry
                else
                {
                    #region Telemetry
                    if (Robot_telemetry_enable && telemetry_connection_stopwatch.ElapsedMilliseconds >= Robot_telemetry_time)
                    {
                        telemetry_connection_stopwatch.Restart();
                        Get_robot_telemetry();
                    }
                    #endregion

                    #region Analog Data
                    if (Robot_analog_data_enable && analog_reading_connection_stopwatch.ElapsedMilliseconds >= Robot_analog_data_time)
                    {
                        analog_reading_connection_stopwatch.Restart();
                        Get_robot_analog_data();
                    }
                    #endregion

                    #region Robot_communication
                    if (Robot_connection_enable && check_connection_stopwatch.ElapsedMilliseconds >= Robot_Check_connection_time)
                    {
                        check_connection_stopwatch.Restart();

                        // The check interval also serves as the probe timeout, so a connected
                        // robot gets up to 2000 ms to answer before the lost-connection routine
                        // runs.
                        if (Robot_api.Robot_get_configuration(true, Robot_Check_connection_time) == RobotType.None)
                        {
                            Robot_lost_connection();
                        }
                    }
                    #endregion

                    #region Keep Alive
                    if (Robot_connector_keep_alive_enable && keep_alive_connector_connection_stopwatch.ElapsedMilliseconds >= Robot_connector_keep_alive_time)
                    {
                        keep_alive_connector_connection_stopwatch.Restart();
                    }
                    #endregion

                    #region Reset Sleep
                    if (Robot_reset_sleep_counter_enable && reset_sleep_counter_stopwatch.ElapsedMilliseconds >= Robot_reset_sleep_counter_time)
                    {
                        reset_sleep_counter_stopwatch.Restart();
                    }
                    #endregion
                }
                #endregion
            }
        }

        /// <summary>
        /// If robot didn't answer Mancontrol.Robot_check_connection_time
        /// then this function will be activted.
        /// </summary>
        public static void Robot_lost_connection()
        {
            // Runs up to seven rounds. Each probe waits 150 ms, or 300 ms over HTTP; with debug
            // output on, a round makes up to three probes 30 ms apart. Any answer ends the loop;
            // otherwise the robot is set to None. Example: a serial link without debug and no
            // answer gets seven probes, about 1050 ms of waiting.
            robot_lost_connection = 0;
            bool lost_connection = true;
            int max_connection_time = ROBOT_CHECK_CONNECTION_ROBOT_DISCONNECTED_DEFAULT_TIME;

            if (Robot_api.Get_robot_connection_type() == ConnectionType.Http_client)
                max_connection_time = 300;

            while (robot_lost_connection < MAX_LOST_CONNECTION_TO_ROBOT & lost_connection)
            {
                robot_lost_connection++;
                Add_data_to_log("Robot Lost Connection", "index " + robot_lost_connection + ", check connection time:" + Robot_Check_connection_time);
                // if debug is on, because of bad communication with the robot in that mode
                // make sure its really lost connection by send 3 times
                if (!Get_robot_debug_enable())
                {
                    if (Robot_api.Robot_get_configuration(true, max_connection_time) != RobotType.None)
                    {
                        lost_connection = false;
                    }
                }
                else
                {
                    for (int i = 0; i < 3; i++)
                    {
                        if (Robot_api.Robot_get_configuration(true, max_connection_time) != RobotType.None)
                        {
                            lost_connection = false;
                            break;
                        }
                        Thread.Sleep(30);
                    }
                }
            }

            if (lost_connection)
            {
                Set_robot_type(RobotType.None);
            }
        }

        public static void Set_robot_type(RobotType robot_type)
        {
            //The robot is connected via TS-BLE-UART - ignore updating robot_type based on the TS' Utils Requests.
            if (Robot_api.Get_robot_connection_type() == ConnectionType.Ble)
                return;
            
            // BLE links return before this point. A change is detected in one of the three ways
            // below. On a change, a new API object of the matching class replaces Robot_api, while
            // None keeps the current one. None marks the robot disconnected and restarts
            // searching. A real type marks it connected, stops searching and, on a change, takes
            // Robot_configuration from the version table. A ConnectedRobotChangeEvent is published
            // only when something changed.
            bool robot_type_changed = false;
            bool robot_connection_changed = false;

            if (
                Robot_info.Mainboard_serial_number == null && Robot_info.Robot_type == RobotType.None && robot_type != RobotType.None
                )
            {
                // First connection: no mainboard serial known, no type recorded, and a real type
                // reported.
                robot_type_changed = true;
            }
            else if (
                (robot_type != Robot_info.Robot_type && robot_type != RobotType.None)
                || last_mainboard_serial != Robot_info.Mainboard_serial_number && last_mainboard_serial != null)
            {
                // A different real type was reported, or the mainboard serial differs from the
                // last recorded one.
                robot_type_changed = true;
            }
            else if (robot_type != Robot_info.Robot_type)
            {
                // The remaining case: the type fell back to None.
                robot_type_changed = true;
            }

            if (robot_type_changed)
            {
                switch (robot_type)
                {
                    case RobotType.RS_robot:
                        Robot_api = new API.RsAPI(Devices[0].Connection_type);
                        break;
                    case RobotType.RC_robot:
                        Robot_api = new API.RcAPI(Devices[0].Connection_type);
                        break;
                    case RobotType.RX_robot:
                        Robot_api = new API.RxAPI(Devices[0].Connection_type);
                        break;
                    case RobotType.None:
                        break;
                }
            }

            // Robot disconnected
            if (robot_type == RobotType.None)
            {
                robot_connection_changed = true;
                Robot_info.Robot_type = RobotType.None;
                Robot_info.Is_connected = false;
                Search_robot_enable = true;

                // An empty parameter event so that listeners clear their EEPROM views.
                Manager.Publish(new EepromParametersResponseEvent(null, null, false, false, true));
            }
            // Robot connected
            else
            {
                // Connection checks restart when they are off, or when the interval is not the
                // 2000 ms default, such as the 150 ms left from the disconnected state.
                if(!Robot_connection_enable || Robot_Check_connection_time!= ROBOT_CHECK_CONNECTION_ROBOT_CONNECTED_DEFAULT_TIME)
                    Robot_check_connection(true, -1);
                Robot_info.Robot_type = robot_type;
                Robot_info.Is_connected = true;
                robot_lost_connection = 0;
                Search_robot_enable = false;

                if (robot_connection_changed || robot_type_changed)
                {
                    // On a change, the configuration comes from rows of this robot type that list
                    // its mainboard version. With several matching rows, the last one wins.
                    foreach (var product_line in GlobalVariables.Software_version_table)
                    {
                        if ((int)Robot_info.Robot_type == product_line.Robot_type)
                        {
                            foreach (var current_main_board_version in product_line.Mainboard_versions)
                            {
                                if (Robot_info.Mainboard_version.Equals(current_main_board_version))
                                {
                                    Robot_info.Robot_configuration = product_line.Configuration;
                                }
                            }
                        }
                    }
                }
            }
            // If connection was changed
            if (robot_connection_changed | robot_type_changed)
                Publish(new ConnectedRobotChangeEvent(Robot_info.Robot_type, Devices[0].Connection_type));
        }

        public static void Client_up()
        {
            // Unblocks the connection thread and releases the background thread from its startup
            // wait.
            Robot_connection_thread_pause_event.Set();
            client_up = true;
        }

        /// <summary>
        /// Background_tasks_handler - server connection, files download, Get_Setting
        /// </summary>
        public static async void Background_tasks_handler()
        {
            // Thread.Sleep holds the dedicated thread until the client is up. The method is async
            // void, so code after its first await continues on a thread-pool thread.
            while (!client_up)
            {
                Thread.Sleep(300);
            }

            // One-time startup sequence: read the debug bitmap, check the network, publish the
            // stored remote-access details as inactive, check the programmer files, then queue
            // newer remote files.
            Get_robot_eeprom_parameter_by_index(
                (short)Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP"));
            robot_debug_bitmap = (uint)API.RobotAPI.Requested_eeprom_param_value;

            Check_network_connection();

            Manager.Publish(new RemoteAccessEvent(false, Server.Properties.Settings.Default.Remote_access_staion_name, Server.Properties.Settings.Default.Remote_access_session_id, Server.Properties.Settings.Default.Remote_access_robot_serial_number));
            Thread.Sleep(300);
            Check_for_stm_files();
            Check_for_new_files_to_download();


            while (true)
            {
                // Each pass does one job, in priority order. While servers are unreachable, it
                // retries the network check every 3 s. Otherwise it runs a pending settings read,
                // then one queued download, then programmer extraction. When nothing is left, it
                // publishes completion and pauses itself.
                Robot_backgrond_thread_pause_event.WaitOne();


                if (!Sql_connection)
                {
                    Check_network_connection();
                    Thread.Sleep(3000);
                }
                else
                {
                    #region Get Robot Setting
                    if (Robot_get_setting_enable)
                    {
                        // After the settings read, the cached debug bitmap is published under its
                        // parameter name.
                        Get_robot_settings();
                        Robot_get_setting_enable = false;
                        Publish(new EepromParameterResponseEvent(
                            (short)Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP"),
                            (int)robot_debug_bitmap, "API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP"));
                        
                    }
                    #endregion

                    #region Download Test Images
                    else if (Sql_connection && Remote_server_files_to_download.Count > 0)
                    {
                        Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, null, null, true, Remote_server_files_to_download.Count));
                        try
                        {
                            // Downloads only the first queued file per pass. The entry is removed
                            // after a successful download, so a failed one is tried again on the
                            // next pass.
                            await File_download_http(Remote_server_files_to_download.Keys.First(), Remote_server_files_to_download.Values.First());
                            Remote_server_files_to_download.Remove(Remote_server_files_to_download.Keys.First());
                        }
                        catch (Exception ex)
                        {
                            Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, "HTTP files download Failed", Sql_connection));
                            Catch_exception(ex, nameof(Background_tasks_handler));
                        }
                    }
                    #endregion

                    #region Check Software Update
                    else
                    {
                        if (!Stm_files_exist)
                        {
                            // Waits 1 s between attempts. Extraction throws while the zip is still
                            // missing; the exception is ignored, and the next pass tries again.
                            Thread.Sleep(LONG_TIME_FOR_ROBOT_RESPONSE);
                            try
                            {
                                Extract_zip_file("C:\\RenbeLio\\Robotools\\Project\\Files\\STM Software Programmer.zip", "C:\\RenbeLio\\");
                            }
                            catch (Exception)
                            {
                                // Extract_zip_file throw none and the file isnt exists yet finish file transfer
                            }
                        }
                        else
                        {
                            Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, string.Empty, Sql_connection, false, 0));
                            // Pausing stops the loop until Check_for_new_files_to_download or
                            // Robot_enable_get_settings sets the event again.
                            Robot_backgrond_thread_pause_event.Reset();
                        }
                    }
                    #endregion


                }
            }
        }
        #endregion


    }
}
