/*
 * Manager's client-facing operations live here: registering the robot device, building and
 * remembering the COM port search order in application settings, reading and writing server
 * settings, probing internet, HTTP, FTP and SQL servers with two fallbacks each, queuing newer
 * remote files for download, switching the robot link between serial port and HTTP client, and
 * deciding whether newer robot software exists. State passes through static fields:
 * Search_robot_enable and Search_robot_com_ports steer the connection thread, while
 * Sql_connection, the two server folder paths and Remote_server_files_to_download feed the
 * background thread. Results reach the UI as events sent through Publish. The enum helpers resolve
 * names against the runtime class of Robot_api, so their answers change when Set_robot_type swaps
 * that instance.
 */
using static GlobalVariables;
using System;
using System.Collections.Generic;
using System.IO;
using Server.API;
using Server.Communication_Types;
using Server.Device_Types;
using Server.Events;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Server
{
    public static partial class Manager
    {
        /// <summary> Hold robot diagnostic api object </summary>
        /// 
        /// <value> Robot API </value>
        public static API.RobotAPI Robot_api;
        /// <summary>
        /// Shared snapshot of the connected robot. Find_robot and Set_robot_type write Is_connected
        /// and Robot_type. The update check, validation and mainboard replacement read the version,
        /// serial and mainboard fields from it. Callers get this same instance from Get_robot_info,
        /// not a copy.
        /// </summary>
        public static RobotConfigurationInfo Robot_info = new RobotConfigurationInfo();

        /// <summary> If set to true, Mancontrol will wait for robot to response.</summary>
        public static bool Wait_for_user_response = true;
        public static bool Wait_for_bit_result = true;
        /// <summary>
        /// Start_bit_test sets this to true and Start_test sets it to false. Test_result_handler
        /// reads it to send an incoming result either to the BIT handler or to the diagnostic
        /// handler.
        /// </summary>
        public static bool Is_bit_test = false;

        public static byte[] prividor_debug_DELETE = new byte[200];

        #region diagnostic_parameters
        /// <summary>
        /// Local path of the software image chosen for burning. Robot_burnning and
        /// Download_software_verion both write it from the file name in
        /// Robot_info.Software_update_version_path.
        /// </summary>
        static string software_version_local_full_path;
        /// <summary>
        /// With all_ports, Connection_handler rebuilds the port list on every search pass. With
        /// singel_port it keeps the list that Find_robot or the last successful search set.
        /// </summary>
        static SearchRobotComPortMode Saerch_mode = SearchRobotComPortMode.all_ports;
        #endregion

        /// <summary>
        /// Overall remote-server health flag, not only the SQL link. Check_network_connection sets
        /// it true, and any failed stage (ping, HTTP, FTP, SQL, table load) or failed FTP listing
        /// clears it. While it is false, the background loop calls Check_network_connection again
        /// every 3 s.
        /// </summary>
        public static bool Sql_connection;
        /// <summary>
        /// Maps a remote HTTP URL to the local path it is saved under.
        /// Check_for_new_files_to_download rebuilds it, and the background loop downloads and
        /// removes one entry per pass.
        /// </summary>
        public static Dictionary<string, string> Remote_server_files_to_download = new Dictionary<string, string>();
        /// <summary>
        /// While this is false, the background loop keeps trying to extract the programmer zip.
        /// Extract_zip_file sets it back to true once extraction finishes.
        /// </summary>
        public static bool Stm_files_exist = true;
        /// <summary>
        /// Both folder paths hold whichever of the three servers answered. When all three fail,
        /// they keep the last server tried.
        /// </summary>
        public static string Http_robotools_folder_path;
        public static string Ftp_robotools_folder_path;
        /// <summary>
        /// Each Check_sql_connection attempt replaces this handler, so after a successful chain it
        /// holds the connection that answered. Sql_server_get_tables reuses it and switches its
        /// catalog.
        /// </summary>
        static SqlAPI Sql_handler;

        public static DealerInfoType Dealer_info;
        public static ServerSettingsInfo Server_settings;

        #region Getters And Setters
        #region Robot Communication

        /// <summary>
        /// Only DeviceType.Robot is handled; other types add nothing. The new API object becomes
        /// both Robot_api and an entry in Devices. Remote access and Set_robot_type read the
        /// connection type from Devices[0], so the first device added is the one they work with.
        /// </summary>
        public static void Add_new_device(DeviceType deviceType, ConnectionType connection_type)
        {
            switch (deviceType)
            {
                case DeviceType.Robot:
                    Robot_api = RsAPI.Instance(connection_type);
                    Robot_api.Device_type = deviceType;
                    Devices.Add(Robot_api);
                    break;
            }
        }

        /// <summary>
        /// <para>Allow to search for robot in search_robot_com_ports proccess</para>
        /// </summary>
        /// <param name="search_robot">search robot</param><param name="com_port">search specific port = Auto search all ports</param>
        public static void Find_robot(bool search_robot, string com_port = null)
        {
            // When search_robot is true, a null or empty port name returns before anything
            // changes. "Auto" selects a full scan, and any other name limits the search to that
            // single port. In every other case, including search_robot false, the robot is then
            // reported as disconnected.
            if (search_robot)
            {
                if (com_port == null || com_port == string.Empty)
                {
                    return;
                }

                if (com_port == "Auto")
                {
                    Saerch_mode = SearchRobotComPortMode.all_ports;
                }
                else
                {
                    Saerch_mode = SearchRobotComPortMode.singel_port;
                    Search_robot_com_ports = new List<string> { com_port };
                }
            }

            // The disconnect event and the cleared Robot_info come before Search_robot_enable is
            // written. The connection thread polls that flag, so when it starts searching it finds
            // the state already disconnected.
            Publish(new ConnectedRobotChangeEvent(RobotType.None, ConnectionType.Serial_port));
            Robot_info.Is_connected = false;
            Robot_info.Robot_type = RobotType.None;
            Search_robot_enable = search_robot;
        }

        public static void Start_robot_communication()
        {
            // No interval is passed (-1), so Robot_check_connection picks the interval from the
            // current connection state. Set_robot_type has just marked the robot connected, which
            // gives 2000 ms.
            Robot_check_connection(true);
            telemetry_connection_stopwatch.Start();
            // Fetches the debug bitmap parameter. Its value is read from the static RobotAPI field
            // that the response handler fills. Robot_debug_enable later resends the cached copy
            // when debug output is switched on.
            Get_robot_eeprom_parameter_by_index(
                (short)Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP"));
            robot_debug_bitmap = (uint)RobotAPI.Requested_eeprom_param_value;

            Search_robot_enable = false;

            // Time 0 sends one sleep-counter reset right away and keeps the stored interval.
            // Enable true lets the connection thread's periodic sleep-reset timer run.
            Robot_reset_sleep_counter(true, 0);
            Robot_api.Robot_get_telemetry();
            Thread.Sleep(10);
            // Reads strings 0 to 3 inclusive as a quick first read, which also refreshes the robot
            // serial number. The full string and parameter read follows on the background thread.
            Get_robot_eeprom_strings(0,3);
            // These stopwatches start here, so each periodic task in Connection_handler first
            // fires one full interval after connecting. The telemetry stopwatch was started
            // earlier in this method.
            check_connection_stopwatch.Start();
            keep_alive_connector_connection_stopwatch.Start();
            reset_sleep_counter_stopwatch.Start();
            analog_reading_connection_stopwatch.Start();
            // Hands the full EEPROM read to the background thread, so this method returns without
            // waiting for it.
            Robot_enable_get_settings();
        }

        /// <summary>
        /// Order the available com ports, last used ports first
        /// </summary>
        static void Get_Comport_list()
        {
            // Builds a sorted, duplicate-free list of port names. It then walks the saved
            // last-used list from its end to its start, moving each saved port that is present to
            // index 0. Walking backwards leaves the saved ports at the front in their saved order.
            // Example: available COM1, COM3, COM5 and saved COM5, COM1. COM1 moves first, giving
            // COM1, COM3, COM5; then COM5 gives COM5, COM1, COM3. Saved ports that are not present
            // are skipped.
            Search_robot_com_ports = new List<string>(Robot_api.Robot_communication_device.Get_ports_name()).Distinct().ToList();
            Search_robot_com_ports.Sort();

            if (Server.Properties.Settings.Default.Last_used_com_ports != null)
            {
                for (int index = Server.Properties.Settings.Default.Last_used_com_ports.Count; index > 0; index--)
                {
                    if (Search_robot_com_ports.Contains(Server.Properties.Settings.Default.Last_used_com_ports[index - 1]))
                    {
                        // The entry is removed and then inserted at index 0, so it moves rather
                        // than appearing twice.
                        string last_used_port = Search_robot_com_ports[Search_robot_com_ports.IndexOf(Server.Properties.Settings.Default.Last_used_com_ports[index - 1])];
                        Search_robot_com_ports.Remove(Search_robot_com_ports[Search_robot_com_ports.IndexOf(Server.Properties.Settings.Default.Last_used_com_ports[index - 1])]);
                        Search_robot_com_ports.Insert(0, last_used_port);
                    }
                }
            }
        }

        /// <summary>
        /// Keep the last used com port first in the user settings
        /// </summary>
        static void Update_setting_last_com()
        {
            // The saved list is kept most-recent-first and capped at five. A new port goes to the
            // front, a port already saved elsewhere moves to the front, and at five entries the
            // oldest falls off. Example: A, B, C, D, E plus F gives F, A, B, C, D. The same list
            // plus C gives C, A, B, D, E.
            string new_port_name = Robot_api.Robot_communication_device.Get_port_name();
            if (Server.Properties.Settings.Default.Last_used_com_ports == null ||
                Server.Properties.Settings.Default.Last_used_com_ports.Count == 0)
            {
                Server.Properties.Settings.Default.Last_used_com_ports = new
                    System.Collections.Specialized.StringCollection { new_port_name };
                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }
            else if (Server.Properties.Settings.Default.Last_used_com_ports[0] != new_port_name)
            {
                if (Server.Properties.Settings.Default.Last_used_com_ports.Contains(new_port_name))
                {
                    Server.Properties.Settings.Default.Last_used_com_ports.Remove(new_port_name);
                    Server.Properties.Settings.Default.Last_used_com_ports.Insert(0, new_port_name);
                }
                // Save only last 5 com ports
                else if (Server.Properties.Settings.Default.Last_used_com_ports.Count == 5)
                {
                    Server.Properties.Settings.Default.Last_used_com_ports.Insert(0, new_port_name);
                    Server.Properties.Settings.Default.Last_used_com_ports.RemoveAt(
                        Server.Properties.Settings.Default.Last_used_com_ports.Count - 1);
                }
                else
                    Server.Properties.Settings.Default.Last_used_com_ports.Insert(0, new_port_name);

                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }
        }
        public static string Get_com_setting()
        {
            return Robot_api.Robot_communication_device.Get_port_name();
        }

        public static void Get_all_ports()
        {
            // The port names reach the caller as a ServerSettingEvent, not as a return value.
            Publish(new ServerSettingEvent() { Server_com_ports = Robot_api.Robot_communication_device.Get_available_port_names() });
        }

        /// <summary>
        /// true closes the port and then resets the pause event, so the connection thread blocks at
        /// the top of its next pass. false sets the event first, so the thread runs again, and
        /// reopens the port only if it is closed. Open failures are caught here; the type check
        /// below decides which of them the user sees as a message.
        /// </summary>
        public static void Close_com_port(bool close)
        {
            if (close)
            {
                Robot_api.Robot_communication_device.Close();
                Robot_connection_thread_pause_event.Reset();
            }
            else
            {
                Robot_connection_thread_pause_event.Set();
                if (!Robot_api.Robot_communication_device.Is_open())
                {

                    try
                    {
                        Robot_api.Robot_communication_device.Open(5, false);
                    }
                    catch (Exception ex)
                    {
                        if (ex.GetType().IsAssignableFrom(typeof(UnauthorizedAccessException)))
                        {
                            Show_user_message("Open Comport", ex.Message);
                        }

                    }
                }
            }
        }

        #endregion

        #region Server Setting

        /// <summary>
        /// Called from the static constructor before other code reads settings. It fills each
        /// missing setting with a default and saves it. Last_used_com_ports ends with at least one
        /// entry, because the static constructor reads its element 0 right after this call. The
        /// last part writes every setting into the log.
        /// </summary>
        static void Check_for_user_setting_exist()
        {
            #region update_version_baud_rate
            if (Server.Properties.Settings.Default.update_version_baud_rate == null)
            {
                // The default baud rate is stored as text, in the same form as the strings
                // Get_Baud_rate_List offers.
                Server.Properties.Settings.Default.update_version_baud_rate = "19200";
                Server.Properties.Settings.Default.Save();
            }
            #endregion
            #region Last_used_com_ports
            if (Server.Properties.Settings.Default.Last_used_com_ports == null)
            {
                Server.Properties.Settings.Default.Last_used_com_ports = new System.Collections.Specialized.StringCollection();
                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }

            // An empty port list is seeded with the first available port name, or with "COM1" when
            // no port is found.
            if (Server.Properties.Settings.Default.Last_used_com_ports.Count == 0)
            {
                if (Robot_api.Robot_communication_device.Get_ports_name().Count > 0)
                    Server.Properties.Settings.Default.Last_used_com_ports.Add(Robot_api.Robot_communication_device.Get_ports_name()[0]);
                else
                    Server.Properties.Settings.Default.Last_used_com_ports.Add("COM1");

                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }
            #endregion
            #region Dealer_logo_image_path
            if (Server.Properties.Settings.Default.Dealer_logo_image_path == null)
            {
                Server.Properties.Settings.Default.Dealer_logo_image_path = "";
                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }
            #endregion
            #region Remote_access_session_id
            // The string indexer reads the raw property value, so a missing value shows up as null
            // even for the numeric session id.
            if (Server.Properties.Settings.Default["Remote_access_session_id"] == null)
            {
                Server.Properties.Settings.Default.Remote_access_session_id = 0;
                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }
            #endregion
            #region Remote_access_staion_name
            if (Server.Properties.Settings.Default["Remote_access_staion_name"] == null)
            {
                Server.Properties.Settings.Default.Remote_access_staion_name = "";
                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }
            #endregion
            #region Remote_access_robot_serial_number
            if (Server.Properties.Settings.Default["Remote_access_robot_serial_number"] == null)
            {
                Server.Properties.Settings.Default.Remote_access_robot_serial_number = "";
                Server.Properties.Settings.Default.Save();
                Server.Properties.Settings.Default.Upgrade();
            }
            #endregion

            // Builds one log text. A collection setting prints its name, a newline, then all
            // values run together without separators; any other setting prints "name: value".
            // Example: Last_used_com_ports holding COM3 and COM1 gives "Last_used_com_ports:", a
            // newline, then "COM3COM1". A string does not implement ICollection, so string
            // settings take the "name: value" form.
            string user_param = string.Empty;
            foreach (System.Configuration.SettingsProperty currentProperty in Server.Properties.Settings.Default.Properties)
            {
                var currentValue = Server.Properties.Settings.Default[currentProperty.Name] as System.Collections.ICollection;
                if (currentValue != null)
                {
                    user_param += currentProperty.Name + ":";
                    user_param += Environment.NewLine;
                    foreach (var val in currentValue)
                    {
                        user_param += val.ToString();
                    }
                    user_param += Environment.NewLine;
                }
                else
                {
                    user_param += currentProperty.Name + ": " + Server.Properties.Settings.Default[currentProperty.Name];
                    user_param += Environment.NewLine;
                }
            }
            Add_data_to_log("User Settings", user_param);
        }
        /// <summary>
        /// Copies the persisted baud rate, port list and the two format flags into a new object.
        /// The ports pass through an array, so the returned list is separate from the settings'
        /// StringCollection. Dealer_logo_image_path is not filled here.
        /// </summary>
        static ServerSettingsInfo Get_server_settings_info()
        {
            ServerSettingsInfo server_settings_info = new ServerSettingsInfo();
            string[] ports_array = new string[Server.Properties.Settings.Default.Last_used_com_ports.Count];
            server_settings_info.update_version_baud_rate = Server.Properties.Settings.Default.update_version_baud_rate;

            Server.Properties.Settings.Default.Last_used_com_ports.CopyTo(ports_array, 0);
            server_settings_info.Last_used_com_ports = ports_array.ToList();
            server_settings_info.distance_format_feet = Server.Properties.Settings.Default.distance_format_feet;
            server_settings_info.time_format_twelve_hours = Server.Properties.Settings.Default.time_format_twelve_hours;

            return server_settings_info;
        }

        /// <summary>
        /// Returns the cached object set by the static constructor or by Set_server_settings;
        /// settings are not read again.
        /// </summary>
        public static ServerSettingsInfo Get_server_settings()
        {
            return Server_settings;
        }

        /// <summary>
        /// Writes each field back and replaces the port collection as a whole. The saved list
        /// becomes exactly new_settings.Last_used_com_ports in its order, so that list must not be
        /// null, since ToArray is called on it. Save and then Upgrade follow, as elsewhere in this
        /// file.
        /// </summary>
        static void Set_server_settings_info(ServerSettingsInfo new_settings)
        {
            Server.Properties.Settings.Default.update_version_baud_rate = new_settings.update_version_baud_rate;
            System.Collections.Specialized.StringCollection ports_collection_new = new System.Collections.Specialized.StringCollection();
            ports_collection_new.AddRange(new_settings.Last_used_com_ports.ToArray());
            Server.Properties.Settings.Default.Last_used_com_ports = ports_collection_new;
            Server.Properties.Settings.Default.distance_format_feet = new_settings.distance_format_feet;
            Server.Properties.Settings.Default.time_format_twelve_hours = new_settings.time_format_twelve_hours;
            Server.Properties.Settings.Default.Dealer_logo_image_path = new_settings.Dealer_logo_image_path;
            Server.Properties.Settings.Default.Save();
            Server.Properties.Settings.Default.Upgrade();
        }

        public static void Set_server_settings(ServerSettingsInfo new_settings)
        {
            // The cache is updated before saving, so Get_server_settings returns these values even
            // if saving throws.
            Server_settings = new_settings;
            Set_server_settings_info(Server_settings);
        }

        /// <summary>
        /// Check internet, remote http, ftp and sql servers connection and load the sql tables
        /// </summary>
        /// <returns>Connection health check report</returns>
        public static string Check_network_connection()
        {
            // Starts optimistic. Each failing stage below clears the flag, but every stage still
            // runs, so the report lists all results. The stages run in order: ping, HTTP, FTP,
            // SQL, and the table load only when all of them passed.
            Sql_connection = true;
            string connection_message = string.Empty;
            string health_check = string.Empty;

            // A failed ping to a public host name counts as no internet connection.
            if (!Send_ping("www.google.com"))
            {
                Sql_connection = false;
                health_check += "Internet Connection Fail";
            }
            else
                health_check = health_check + "Internet Connection OK" + Environment.NewLine;

            try
            {
                Http_robotools_folder_path = "http://fileserver-a.example/rt/Files/";
                if (!Check_http_connection(Http_robotools_folder_path, "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>"))
                {
                    Http_robotools_folder_path = "http://fileserver-b.example/rt/Files/";
                    if (!Check_http_connection(Http_robotools_folder_path, "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>"))
                    {
                        Http_robotools_folder_path = "http://fileserver-c.example/rt/Files/";
                        if (!Check_http_connection(Http_robotools_folder_path, "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>"))
                        {
                            Sql_connection = false;
                            health_check = health_check + "Remote server http connection error" + Environment.NewLine;
                        }
                        else
                            health_check = health_check + "Remote Server Http Connection Forword to Backup Line 2" + Environment.NewLine;
                    }
                    else
                        health_check = health_check + "Remote Server Http Connection Forword to Backup Line 1" + Environment.NewLine;
                }
                else
                    health_check = health_check + "Remote Server Http Connection OK" + Environment.NewLine;
            }
            catch (Exception)
            {
                Sql_connection = false;
            }

            try
            {
                // Same three-step fallback for FTP. Each check uses a fixed URL equal to the path
                // field just set.
                Ftp_robotools_folder_path = "ftp://fileserver-a.example:2120/Files/";
                if (!Check_ftp_connection("ftp://fileserver-a.example:2120/Files/", "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>"))
                {
                    Ftp_robotools_folder_path = "ftp://fileserver-b.example:2120/Files/";
                    if (!Check_ftp_connection("ftp://fileserver-b.example:2120/Files/", "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>"))
                    {
                        Ftp_robotools_folder_path = "ftp://fileserver-c.example:2120/Files/";
                        if (!Check_ftp_connection("ftp://fileserver-c.example:2120/Files/", "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>"))
                        {
                            Sql_connection = false;
                            health_check = health_check + "Remote server ftp connection error" + Environment.NewLine;
                        }
                        else
                            health_check = health_check + "Remote Server ftp Connection Forword to Backup Line 2" + Environment.NewLine;
                    }
                    else
                        health_check = health_check + "Remote Server ftp Connection Forword to Backup Line 1" + Environment.NewLine;
                }
                else
                    health_check = health_check + "Remote Server ftp Connection OK" + Environment.NewLine;
            }
            catch (Exception)
            {
                Sql_connection = false;
            }

            try
            {
                // Same fallback for SQL. Each attempt creates a new Sql_handler, so the one that
                // connected is kept for the table load below.
                if (!Check_sql_connection("sqlserver-a.example", "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>", "\\DMZ-SQL,1010"))
                {
                    if (!Check_sql_connection("sqlserver-b.example", "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>", "\\DMZ-SQL,1010"))
                    {
                        if (!Check_sql_connection("sqlserver-c.example", "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>", "\\DMZ-SQL,1010"))
                        {
                            Sql_connection = false;
                            health_check = health_check + "SQL connection error" + Environment.NewLine;
                        }
                        else
                            health_check = health_check + "SQL Connection Forword to Backup Line 2" + Environment.NewLine;
                    }
                    else
                        health_check = health_check + "SQL Connection Forword to Backup Line 1" + Environment.NewLine;
                }
                else
                    health_check = health_check + "SQL Connection OK" + Environment.NewLine;
            }
            catch (Exception)
            {
                Sql_connection = false;
            }

            // Tables load only when every stage passed. A failure here is logged, published with
            // no report and rethrown, so the caller gets the exception and the closing event below
            // is not sent.
            if (Sql_connection)
            {
                try
                {
                    Sql_server_get_tables();
                    // Check_for_notifications is async void. It runs up to its first await and
                    // returns, and its notification event arrives later.
                    Check_for_notifications();
                }
                catch (Exception ex)
                {
                    Sql_connection = false;
                    health_check = health_check + "Get sql table error" + Environment.NewLine;
                    Catch_exception(ex, nameof(Check_network_connection));
                    Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, connection_message, Sql_connection, null, null, null));
                    throw;
                }
            }

            // The event carries the current test and software tables. If this run did not load
            // them, they hold whatever an earlier load left, or null.
            Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, connection_message, Sql_connection, null, null, health_check));
            return health_check;
        }

        static void Check_for_new_files_to_download()
        {
            // Works only while the health check passes. The queue is rebuilt from scratch from
            // four listings: three subfolders read with Get_all_files, then the root folder with
            // Get_files. A remote entry is queued when its local copy is missing or older than the
            // remote timestamp. Its HTTP URL maps to the local path with '/' turned into '\'.
            // Example: key "sub/a.png" under Test Images maps to the local "Test
            // Images\sub\a.png".
            if (Sql_connection)
            {
                API.FtpAPI ftp_api = new API.FtpAPI("<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>");
                Remote_server_files_to_download = new Dictionary<string, string>();
                Dictionary<string, DateTime> files = new Dictionary<string, DateTime>();


                // If the first listing fails, files stays the empty dictionary created above. The
                // later catch blocks call Clear, so the previous folder's entries are not checked
                // against the wrong local folder.
                try { files = ftp_api.Get_all_files(Ftp_robotools_folder_path + @"Test Images/"); }
                catch (Exception) { Sql_connection = false; Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, "FTP Connection Failed", Sql_connection)); }

                foreach (var file in files)
                {
                    // Entries whose resolved local path would fall outside the target folder, for
                    // example through "..", are skipped.
                    if (!Is_path_inside_folder("C:\\RenbeLio\\Robotools\\Project\\Files\\Test Images\\", "C:\\RenbeLio\\Robotools\\Project\\Files\\Test Images\\" + file.Key.Replace('/', '\\')))
                        continue;
                    FileInfo local_file_info = new FileInfo("C:\\RenbeLio\\Robotools\\Project\\Files\\Test Images\\" + file.Key.Trim(new char[] { '/' }));
                    // The local LastWriteTime is compared with the remote timestamp; a local file
                    // that is equal or newer stays as it is.
                    if (!File.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Test Images\\" + file.Key.Trim(new char[] { '/' })) || local_file_info.LastWriteTime < file.Value)
                    {
                        Remote_server_files_to_download.Add(Http_robotools_folder_path + "Test Images/" + file.Key, "C:\\RenbeLio\\Robotools\\Project\\Files\\Test Images\\" + file.Key.Replace('/', '\\'));
                    }
                }


                try { files = ftp_api.Get_all_files(Ftp_robotools_folder_path + @"Software Versions/"); }
                catch (Exception) { files.Clear(); Sql_connection = false; Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, "FTP Connection Failed", Sql_connection)); }

                foreach (var file in files)
                {
                    if (!Is_path_inside_folder("C:\\RenbeLio\\Robotools\\Project\\Files\\Software Versions\\", "C:\\RenbeLio\\Robotools\\Project\\Files\\Software Versions\\" + file.Key.Replace('/', '\\')))
                        continue;
                    FileInfo local_file_info = new FileInfo("C:\\RenbeLio\\Robotools\\Project\\Files\\Software Versions\\" + file.Key.Trim(new char[] { '/' }));
                    if (!File.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Software Versions\\" + file.Key.Trim(new char[] { '/' })) || local_file_info.LastWriteTime < file.Value)
                    {
                        Remote_server_files_to_download.Add(Http_robotools_folder_path + "Software Versions/" + file.Key, "C:\\RenbeLio\\Robotools\\Project\\Files\\Software Versions\\" + file.Key.Replace('/', '\\'));
                    }
                }


                try { files = ftp_api.Get_all_files(Ftp_robotools_folder_path + @"Buttons Icon/"); }
                catch (Exception) { files.Clear(); Sql_connection = false; Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, "FTP Connection Failed", Sql_connection)); }

                foreach (var file in files)
                {
                    if (!Is_path_inside_folder("C:\\RenbeLio\\Robotools\\Project\\Files\\Buttons Icon\\", "C:\\RenbeLio\\Robotools\\Project\\Files\\Buttons Icon\\" + file.Key.Replace('/', '\\')))
                        continue;
                    FileInfo local_file_info = new FileInfo("C:\\RenbeLio\\Robotools\\Project\\Files\\Buttons Icon\\" + file.Key.Trim(new char[] { '/' }));
                    if (!File.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Buttons Icon\\" + file.Key.Trim(new char[] { '/' })) || local_file_info.LastWriteTime < file.Value)
                    {
                        Remote_server_files_to_download.Add(Http_robotools_folder_path + "Buttons Icon/" + file.Key, "C:\\RenbeLio\\Robotools\\Project\\Files\\Buttons Icon\\" + file.Key.Replace('/', '\\'));
                    }
                }

                try { files = ftp_api.Get_files(Ftp_robotools_folder_path); }
                catch (Exception) { files.Clear(); Sql_connection = false; Publish(new ServerConnectionEvent(Tests_type_table, Software_version_table, "FTP Connection Failed", Sql_connection)); }

                foreach (var file in files)
                {
                    if (!Is_path_inside_folder("C:\\RenbeLio\\Robotools\\Project\\Files\\", "C:\\RenbeLio\\Robotools\\Project\\Files\\" + file.Key.Replace('/', '\\')))
                        continue;
                    FileInfo local_file_info = new FileInfo("C:\\RenbeLio\\Robotools\\Project\\Files\\" + file.Key.Trim(new char[] { '/' }));
                    if (!File.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\" + file.Key.Replace('/', '\\')) || local_file_info.LastWriteTime < file.Value)
                    {
                        Remote_server_files_to_download.Add(Http_robotools_folder_path + file.Key, "C:\\RenbeLio\\Robotools\\Project\\Files\\" + file.Key.Replace('/', '\\'));
                    }
                }

                // Wakes the background loop, which downloads the queued files one per pass.
                Robot_backgrond_thread_pause_event.Set();
            }
        }
        #endregion
        #region Remote access

        /// <summary>
        /// async void, so the caller returns at the first await, and results come back only as
        /// RemoteAccessEvent or a user message. Starting requires a non-empty serial and station.
        /// Searching, keep-alive and sleep-counter resets then stop, and after a 1 s pause the
        /// serial port closes and Devices[0] and Robot_api switch to the HTTP client. Stopping
        /// closes that link, returns to the serial port and restores keep-alive and sleep resets.
        /// </summary>
        public static async void Remote_access(bool start_connection, string robot_serial, string station_name)
        {
            if (start_connection)
            {
                if (robot_serial == string.Empty || station_name == string.Empty)
                {
                    Show_user_message("Remote Access", "Please enter a vaild robot serial and station name");
                    return;
                }

                Search_robot_enable = false;

                Robot_enable_keep_alive(false);
                Robot_reset_sleep_counter(false);

                await Task.Delay(1000);

                if (Robot_api.Robot_communication_device.Is_open())
                    Robot_api.Robot_communication_device.Close();
                Devices[0].Connection_type = ConnectionType.Http_client;
                Robot_api.Set_Connection_Type(Devices[0].Connection_type);

                // The session id saved by the last successful connection is offered to the device.
                // After a successful open, the device's own id replaces it in settings.
                var session_id = Server.Properties.Settings.Default.Remote_access_session_id;
                Add_data_to_log("Remote Access",
                    "Serial: " + robot_serial +
                    " ,station: " + station_name +
                    " ,session id: " + session_id +
                    " , server type: " + (Robot_api.Robot_communication_device as HttpClientDevice).Get_http_server_type().ToString());


                Robot_api.Robot_communication_device.Update_port_parameters(robot_serial, station_name, session_id, true);

                // On success, the serial, the new session id and the station are saved for the
                // next start and published. On failure, the link goes back to the serial port and
                // a failed RemoteAccessEvent is sent.
                if (Robot_api.Robot_communication_device.Open(5, true))
                {
                    Server.Properties.Settings.Default.Remote_access_robot_serial_number = robot_serial;
                    Server.Properties.Settings.Default.Remote_access_session_id = (Robot_api.Robot_communication_device as HttpClientDevice).Get_Session_id();
                    Server.Properties.Settings.Default.Remote_access_staion_name = station_name;
                    Server.Properties.Settings.Default.Save();
                    Server.Properties.Settings.Default.Upgrade();

                    Publish(new RemoteAccessEvent(true, station_name, Server.Properties.Settings.Default.Remote_access_session_id, robot_serial));

                    await Task.Delay(SHORT_TIME_FOR_ROBOT_RESPONSE);
                }
                else
                {
                    Devices[0].Connection_type = ConnectionType.Serial_port;
                    Robot_api.Set_Connection_Type(Devices[0].Connection_type);
                    Publish(new RemoteAccessEvent(false,
                        station_name,
                        Server.Properties.Settings.Default.Remote_access_session_id,
                        robot_serial));
                }
                // Search restarts in both outcomes, so Connection_handler looks for the robot over
                // whichever connection type is now set.
                Search_robot_enable = true;
            }
            else
            {
                Robot_api.Robot_communication_device.Close();
                Devices[0].Connection_type = ConnectionType.Serial_port;
                Robot_api.Set_Connection_Type(Devices[0].Connection_type);

                // With no interval argument, the defaults return: 10000 ms for keep-alive and
                // 120000 ms for sleep-counter resets.
                Robot_enable_keep_alive(true);
                Robot_reset_sleep_counter(true);
            }
        }

        /// <summary>
        /// Forwards the three values to the HTTP client device. The link must be in HTTP client
        /// mode; otherwise the cast yields null and the call throws.
        /// </summary>
        public static void Set_incoming_timer_interval(
            int http_server_type = -1,
            int robot_get_configuration_wait_time = -1,
            int pull_data_interval = -1)
        {
            (Robot_api.Robot_communication_device as HttpClientDevice)
                .Set_client_setting(http_server_type,
                robot_get_configuration_wait_time,
                pull_data_interval);
        }
        #endregion

        /// <summary>
        /// The three criteria are joined by OR, so the robot is valid as soon as one holds. They
        /// are: its Robot_configuration appears in the list; its release equals software_version
        /// and software_test_version is null or not above its test id; api_version is not above its
        /// API version. A null argument makes its &lt;= comparison false, so an omitted version
        /// criterion does not validate. Example: api_version 3 with a robot at API 5 is valid
        /// whatever the other arguments are.
        /// </summary>
        public static bool Check_robot_validation(List<int> configurations = null, int? software_version = null, int? software_test_version = null, int? api_version = null)
        {
            bool is_valid = false;
            if (configurations != null)
            {
                foreach (int i in configurations)
                {
                    if (i == Robot_info.Robot_configuration)
                        is_valid = true;
                }
            }
            if (software_version == Robot_info.Software_release_id)
            {
                if (software_test_version == null)
                    is_valid = true;
                if (software_test_version <= Robot_info.Software_test_id)
                    is_valid = true;
            }
            if (api_version <= Robot_info.Api_version)
                is_valid = true;

            return is_valid;
        }
        #endregion

        /// <summary>
        /// Publishes the result rather than returning it, so it reaches the UI as a
        /// SoftwareUpdatesEvent.
        /// </summary>
        public static void Check_for_software_update(string selected_esb = null)
        {
            Publish(Get_Software_Update_Event(selected_esb));
        }

        static SoftwareUpdatesEvent Get_Software_Update_Event(string selected_esb = null)
        {
            // The first case that applies decides: no version table, a connected robot (checked by
            // mainboard version), an ESB chosen by the user, or none of these. Error results set
            // the first flag; an available update sets the second flag and gives the version as
            // "release.test", for example "12.3". When an update is found, its full HTTP path goes
            // into Robot_info.Software_update_version_path for Robot_burnning to download.
            if (Software_version_table == null || Software_version_table.Count == 0)
                return new SoftwareUpdatesEvent(true, false, "there is no Connection to the sql server or local DB", "");

            // Check update by sn
            else if (Robot_info.Is_connected)
            {
                // With mainboard version 0, the first row of the robot's type decides. Both of its
                // branches return, so later rows of that type are not checked.
                if (Robot_info.Mainboard_version == 0)
                {
                    foreach (var item in Software_version_table)
                    {
                        if ((int)Robot_info.Robot_type == item.Robot_type)
                        {
                            // Any difference in release id or test id counts as an update,
                            // including a table version lower than the robot's. Example: a robot
                            // at 12.4 against a row 12.3 is offered 12.3.
                            if (Robot_info.Software_release_id != item.software_version_release_id
                                || (Robot_info.Software_release_id == item.software_version_release_id && Robot_info.Software_test_id != item.software_version_test_id))
                            {
                                Robot_info.Software_update_version_path = Http_robotools_folder_path + item.Software_version_path;
                                return new SoftwareUpdatesEvent(false, true, "", item.software_version_release_id + "." + item.software_version_test_id);
                            }
                            else
                                return new SoftwareUpdatesEvent(false, false, "", "");
                        }
                    }
                    return new SoftwareUpdatesEvent(true, false, "Unknown path", "");
                }
                // Check update by mv
                else
                {
                    // The robot's serial and mainboard data go to PriorityAPI before the table
                    // search. The returned text becomes the message of every result in this
                    // branch.
                    string priority_result = PriorityAPI.Update_priority_mainboard_version(Robot_info.Robot_serial_number, (int)Robot_info.Robot_type, Robot_info.Mainboard_serial_number, Robot_info.Mainboard_version);

                    foreach (var product_line in Software_version_table)
                    {
                        if ((int)Robot_info.Robot_type == product_line.Robot_type)
                        {
                            // A row matches only when its Mainboard_versions list contains the
                            // robot's mainboard version. The first such row decides.
                            foreach (var current_main_board_version in product_line.Mainboard_versions)
                            {
                                if (Robot_info.Mainboard_version == current_main_board_version)
                                {
                                    if (Robot_info.Software_release_id != product_line.software_version_release_id
                                    || (Robot_info.Software_release_id == product_line.software_version_release_id && Robot_info.Software_test_id != product_line.software_version_test_id))
                                    {
                                        Robot_info.Software_update_version_path = Http_robotools_folder_path + product_line.Software_version_path;
                                        return new SoftwareUpdatesEvent(false, true, priority_result, product_line.software_version_release_id + "." + product_line.software_version_test_id);
                                    }
                                    else
                                        return new SoftwareUpdatesEvent(false, false, priority_result, "");
                                }
                            }

                        }
                    }
                    return new SoftwareUpdatesEvent(true, false, "Unsupported Mainboard Version" + Environment.NewLine + priority_result, "");
                }
            }

            // Check update by esb
            else if (selected_esb != null)
            {
                // Without a connected robot, the first row whose ESB list contains the selected
                // text supplies the version. Robot type is not checked in this case.
                foreach (var item in Software_version_table)
                {
                    foreach (var current_esb in item.esb)
                    {
                        if (selected_esb == current_esb)
                        {
                            Robot_info.Software_update_version_path = Http_robotools_folder_path + item.Software_version_path;
                            return new SoftwareUpdatesEvent(false, true, "", item.software_version_release_id + "." + item.software_version_test_id);
                        }
                    }

                }
                return new SoftwareUpdatesEvent(true, false, "Invalid ESB", "");
            }

            // Invalid login
            else
            {
                return new SoftwareUpdatesEvent(true, false, "Invalid Case", "");
            }
        }

        /// <summary>
        /// Expects at least three lines of the form "key=value": the error flag, the update flag
        /// and the message. Boolean.Parse accepts "true" or "false" in any case and throws
        /// FormatException on other text. The message is the text between the first and second '=',
        /// so a message containing '=' is cut there. Example: "error=false", "update=true", ""
        /// gives no error, an update and an empty message.
        /// </summary>
        static SoftwareUpdatesEvent Analize_software_update_result(List<string> result)
        {
            bool have_error = Boolean.Parse(result[0].Split('=')[1]);            // first:true/false = error
            bool have_update = Boolean.Parse(result[1].Split('=')[1]);           // second:true/false = update
            string error_message = string.Empty;          // third:error message
            if (result[2] != string.Empty)
                error_message = result[2].Split('=')[1];

            return new SoftwareUpdatesEvent(have_error, have_update, error_message, "");
        }
        public static void Save_robot_setting_before_Burning()
        {
        }


        #region Event Handler
        /// <summary>
        /// The events in these files go through this one call to the shared publisher instance.
        /// </summary>
        public static void Publish(BaseEventArgs base_event)
        {
            Publisher.Instance.Publish(base_event);
        }

        public static void Show_user_message(string header, string message, string image_path = null)
        {
            Publish(new UserMessageEvent(header, message, image_path));
        }

        #endregion

        #region Dealer Info
        /// <summary>
        /// Starts a new dealer record holding only the logo path from settings.
        /// </summary>
        static void Load_dealer_info()
        {
            Dealer_info = new DealerInfoType();
            Dealer_info.Dealer_logo_image_path = Server.Properties.Settings.Default.Dealer_logo_image_path;
        }

        /// <summary>
        /// Only the logo_path case saves; any other value returns before Save. The logo is copied
        /// into the Company Settings folder unless a file with that name is already there. The
        /// stored path stays the original source path, not the copy. A path ending in a separator
        /// has an empty file name, so the copy is skipped.
        /// </summary>
        public static void Set_dealer_info(DealerDetails dealer_detail, string dealer_logo_path)
        {
            switch (dealer_detail)
            {
                case DealerDetails.logo_path:
                    var logo_name = Path.GetFileName(dealer_logo_path);
                    if (logo_name != string.Empty && !File.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Company Settings\\" + logo_name))
                        File.Copy(dealer_logo_path, "C:\\RenbeLio\\Robotools\\Project\\Files\\Company Settings\\" + logo_name);
                    Dealer_info.Dealer_logo_image_path = dealer_logo_path;
                    Server.Properties.Settings.Default.Dealer_logo_image_path = dealer_logo_path;
                    break;
                default:
                    return;
            }
            Server.Properties.Settings.Default.Save();
            Server.Properties.Settings.Default.Upgrade();
        }

        public static DealerInfoType Get_dealer_info()
        {
            return Dealer_info;
        }
        #endregion

        /// <summary>
        /// CallerMemberName fills sender_id with the calling method's name. Example:
        /// Add_data_to_log("User Settings", text) called from Check_for_user_setting_exist
        /// publishes "User Settings: text (Check_for_user_setting_exist)".
        /// </summary>
        public static void Add_data_to_log(string type, string message, [CallerMemberName] string sender_id = null)
        {
            Publish(new DebugerEvent(type + ": " + message + " (" + sender_id + ")"));
        }

        #region diagnostic Functions

        public static int Get_index_of_enum_value(string type, string value)
        {
            // The nested enum is looked up by the runtime type name of Robot_api plus "+" and the
            // enum name, for example "Server.API.RxAPI+ApiMessageId". The answer therefore follows
            // whichever robot class Set_robot_type installed. Type.GetType returns null when that
            // nested enum does not exist, and Enum.GetValues then throws.
            Type enum_type = Type.GetType(Robot_api.GetType().ToString() + "+" + type);
            foreach (var enum_value in Enum.GetValues(enum_type))
            {
                // Names are compared with ordinal, case-sensitive string equality. The (int)
                // unboxing needs an int-based enum. A name that is not found is logged and gives
                // -1, which callers cast to short or byte.
                if (enum_value.ToString() == value)
                {
                    return (int)enum_value;
                }
            }
            Catch_exception(new Exception("invalid enum index"), MethodBase.GetCurrentMethod().Name);
            return -1;
        }

        public static List<string> Get_enum_as_list(string enum_type)
        {
            // Returns an empty list while no robot is connected. Otherwise the names come in the
            // order Enum.GetValues gives, which is sorted by underlying value.
            if (!Robot_info.Is_connected)
                return new List<string>();

            Type type = Type.GetType(Robot_api.GetType().ToString() + "+" + enum_type);
            List<string> enum_as_list = new List<string>();
            foreach (var item in Enum.GetValues(type))
            {
                enum_as_list.Add(item.ToString());
            }
            return enum_as_list;
        }

        public static int Get_max_value_of_enum(string type)
        {
            // Callers use the largest underlying value as a count when the robot does not report
            // one. For an enum with no members, Max throws InvalidOperationException.
            Type enum_type = Type.GetType(Robot_api.GetType().ToString() + "+" + type);
            return Enum.GetValues(enum_type).Cast<int>().Max();
        }

        #endregion

        /// <summary>
        /// Check notifications is the beginig of the connection and give information to the user.
        /// for example check for new software version for robot
        /// </summary>
        public static async void Check_for_notifications()
        {
            List<string> notification_messages = new List<string>();
            int Notification_number = 0;

            // A null enable flag leaves periodic telemetry as it is. Time 0 makes one immediate
            // telemetry request, which refreshes Robot_info.Software_test_id before the update
            // check below reads it. The published count is 0 when no update was found.
            Robot_enable_telemetry(null, 0);
            await Task.Delay(200);

            SoftwareUpdatesEvent software_updates_event = Get_Software_Update_Event();
            if (software_updates_event.Have_update)
            {
                notification_messages.Add("A newer robot software is available");
                Notification_number++;
            }

            Publish(new UserNotificationEvent(Notification_number, notification_messages));
        }
        public static void Last_robot_operation_get_tables()
        {
        }
        #region Software_version

        /// <summary>
        /// Log all Catech messages into log table
        /// </summary>
        /// <param name="ex">Catched exception</param>
        /// <param name="caller_name">Function name</param>
        public static void Catch_exception(Exception ex, [CallerMemberName] string caller_name = null)
        {
            // The caller's name becomes the log type, so the log shows where the exception was
            // caught.
            Add_data_to_log(caller_name, ex.Message);
            switch (caller_name)
            {
                case "Get_all_files":
                    break;
                case "Insert_priority_result_to_priority_robot_params":
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Create local files
        /// </summary>
        public static void Create_local_Files()
        {
            {
                // Makes sure the local Files folder and its five subfolders exist.
                // Directory.CreateDirectory also creates any missing parent folders, so the order
                // of these calls does not matter.
                if (!Directory.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\"))
                    Directory.CreateDirectory("C:\\RenbeLio\\Robotools\\Project\\Files\\");

                if (!Directory.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Robot Settings\\"))
                    Directory.CreateDirectory("C:\\RenbeLio\\Robotools\\Project\\Files\\Robot Settings\\");

                if (!Directory.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Company Settings\\"))
                    Directory.CreateDirectory("C:\\RenbeLio\\Robotools\\Project\\Files\\Company Settings\\");

                if (!Directory.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Software Versions\\"))
                    Directory.CreateDirectory("C:\\RenbeLio\\Robotools\\Project\\Files\\Software Versions\\");

                if (!Directory.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Test Images\\"))
                    Directory.CreateDirectory("C:\\RenbeLio\\Robotools\\Project\\Files\\Test Images\\");

                if (!Directory.Exists("C:\\RenbeLio\\Robotools\\Project\\Files\\Buttons Icon\\"))
                    Directory.CreateDirectory("C:\\RenbeLio\\Robotools\\Project\\Files\\Buttons Icon\\");
            }
        }

        public static void Check_for_stm_files()
        {
            // A missing programmer folder marks the files as absent. Otherwise the sizes of all
            // files beneath it are summed and compared with one exact expected total. Any other
            // total also marks them absent and deletes the folder, so the background loop extracts
            // a fresh copy from the zip.
            if (!Directory.Exists("C:\\RenbeLio\\STM Software Programmer\\"))
            {
                Stm_files_exist = false;
                return;
            }

            long stm_files_size = Directory.GetFiles("C:\\RenbeLio\\STM Software Programmer\\", "*", SearchOption.AllDirectories).Sum(t => (new FileInfo(t).Length));
            if (stm_files_size != 24896942)
            {
                Stm_files_exist = false;
                ForceDeleteDirectory("C:\\RenbeLio\\STM Software Programmer\\");
            }
        }

        public static void ForceDeleteDirectory(string path)
        {
            // Attributes are reset to Normal on the folder and everything under it first, so
            // read-only entries do not block the recursive Delete.
            var directory = new DirectoryInfo(path) { Attributes = FileAttributes.Normal };

            foreach (var info in directory.GetFileSystemInfos("*", SearchOption.AllDirectories))
            {
                info.Attributes = FileAttributes.Normal;
            }
            directory.Delete(true);
        }

        public static void Extract_zip_file(string zip_path, string extract_path)
        {
            // ExtractToDirectory throws when a file it would write already exists. The flag is set
            // only after extraction returns without an exception.
            ZipFile.ExtractToDirectory(zip_path, extract_path);
            Stm_files_exist = true;
        }

        public static bool Send_ping(string adress)
        {
            // Returns true only for a reply with IPStatus.Success. A PingException is logged and
            // gives false; other exceptions reach the caller. Ping.Send given only a host uses its
            // default timeout. The finally block disposes the Ping whether or not the send
            // succeeded.
            bool pingable = false;
            Ping ping_tester = null;
            try
            {
                ping_tester = new Ping();
                PingReply replay = ping_tester.Send(adress);
                pingable = (replay.Status == IPStatus.Success);
            }
            catch (PingException ex)
            {
                Catch_exception(ex, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                if (ping_tester != null)
                {
                    ping_tester.Dispose();
                }
            }

            return pingable;
        }

        public static void Save_debug_file()
        {
        }

        public static void Open_debug_file()
        {
        }

        /// <summary>
        /// Wraps HttpAPI.File_download with the fixed server credentials. Callers await it and
        /// catch its exceptions.
        /// </summary>
        private static async Task File_download_http(string remote_server_http_path,string local_path)
        {
            await HttpAPI.File_download(remote_server_http_path, local_path, "<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>");
        }

        private static async Task<int> File_size_http(string remote_server_http_path)
        {
            return await HttpAPI.File_size(remote_server_http_path);
        }

        private static bool Is_path_inside_folder(string base_folder, string path)
        {
            // Both paths pass through Path.GetFullPath, which resolves "." and ".." segments. The
            // base gets a trailing separator so that a sibling folder sharing its prefix does not
            // count as inside. The comparison ignores case, as Windows paths do. Example: base
            // "...\Files\" with "...\Files\..\x.txt" resolves to "...\x.txt" and is rejected;
            // "...\FilesOld\x" is rejected because it does not start with "...\Files\".
            string full_base = Path.GetFullPath(base_folder);
            if (!full_base.EndsWith(Path.DirectorySeparatorChar.ToString()))
                full_base += Path.DirectorySeparatorChar;
            string full_path = Path.GetFullPath(path);
            return full_path.StartsWith(full_base, StringComparison.OrdinalIgnoreCase);
        }
    }
}
