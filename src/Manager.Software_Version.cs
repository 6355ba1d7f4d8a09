/*
 * Handles software images and server data for Manager: downloading images over FTP with a size
 * check, probing the FTP, HTTP and SQL servers for Check_network_connection, burning an image
 * through an external programmer, and turning SQL tables into GlobalVariables lists. Burning
 * closes the robot's port and hands the port name and image path to the programmer chosen by robot
 * type. It then reopens the port and reports through BurningResponseEvent. Table loading depends
 * on order: test commands and results attach to entries already in Tests_type_table, so that table
 * must be filled first.
 */
using static GlobalVariables;
using Server.API;
using Server.Events;
using SW_Version_Programmer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Server
{
    public static partial class Manager
    {

        #region Software_version
        public static List<string> Get_Baud_rate_List()
        {
            // Baud rates offered for burning, as text in ascending order.
            return new List<string> { "9600", "19200", "38400", "57600", "115200" };
        }

        static void Download_software_verion()
        {
            // Does nothing when the image already exists locally. Otherwise it reads the server
            // size and repeats the download, up to three times, until the local size matches. A
            // zero server size or a final mismatch deletes the local file, so a later call
            // downloads again. Example: with a 0 server size, a download that leaves 0 bytes
            // matches at once, the loop ends, and the empty file is deleted.
            string file_name = Path.GetFileName(Robot_info.Software_update_version_path);
            software_version_local_full_path = @"C:\RenbeLio\Robotools\Project\Files\Software Versions\" + file_name;
            // To Burn new version - first param should be true
            int file_download_attempts = 0;
            int local_file_size = 0;
            int server_file_size = 0;

            // if not downloaded yet
            if (!File.Exists(software_version_local_full_path))
            {
                API.FtpAPI ftp_api = new API.FtpAPI("<SOFTWARE_FTP_USER>", "<SOFTWARE_FTP_PASSWORD>");
                server_file_size = ftp_api.File_size(Robot_info.Software_update_version_path);
                if (server_file_size == 0)
                    Publish(new UpdateProgressBarEvent(ProccesState.file_download, 0, "Can't Find the file in the server, Please check your FTP connection and the robot serial number"));
                else
                    Publish(new UpdateProgressBarEvent(ProccesState.file_download, 0, "Download Burning File"));

                // check if file size is equal to server file size
                do
                {
                    ftp_api.File_download(Robot_info.Software_update_version_path, software_version_local_full_path, true, server_file_size);
                    local_file_size = (int)(new System.IO.FileInfo(software_version_local_full_path).Length);

                    file_download_attempts++;
                } while (local_file_size != server_file_size && file_download_attempts != 3);

                // keep no empty or truncated file: a later call would take it as downloaded
                if (server_file_size == 0 || local_file_size != server_file_size)
                    File.Delete(software_version_local_full_path);
            }
        }
        /// <summary>
        /// The port text is appended directly to the host to form the data source. Each call
        /// replaces Sql_handler, and any exception gives false. Sql_server_get_tables later
        /// switches the starting catalog as needed.
        /// </summary>
        static bool Check_sql_connection(string db_path, string user_name, string pass, string port)
        {
            try
            {
                Sql_handler = new SqlAPI(SqlAPI.ConnectionType.SQL_AUTHENTICATION)
                {
                    Database_path = db_path + port,
                    Database_username = user_name,
                    Database_password = pass,
                    Database_initial_catalog = "SW_PRODUCT_LINE"
                };
                return Sql_handler.Connect();
            }
            catch (Exception) { return false; }
        }

        static bool Check_ftp_connection(string ftp_path, string user_name, string pass)
        {
            try
            {
                // An NLST listing with a 3 s timeout serves as the probe.
                // FtpWebRequest.GetResponse throws on failure, and every exception gives false.
                System.Net.FtpWebRequest request = (System.Net.FtpWebRequest)System.Net.WebRequest.Create(ftp_path);

                request.Method = "NLST";
                request.Credentials = new System.Net.NetworkCredential(user_name, pass);
                request.UsePassive = true;
                request.UseBinary = true;
                request.Timeout = 3000;

                System.Net.FtpWebResponse response = (System.Net.FtpWebResponse)request.GetResponse();

                if (response != null)
                {
                    response.Close();
                    return true;
                }
                else
                    return false;
            }
            catch (System.Net.Sockets.SocketException) { return false; }
            catch (Exception) { return false; }
        }

        static bool Check_http_connection(string http_path, string user_name, string pass)
        {
            try
            {
                // Sends a HEAD request with credentials, and only status 200 counts. Error
                // statuses make GetResponse throw WebException, which gives false. No timeout is
                // set, so HttpWebRequest's default applies.
                System.Net.HttpWebRequest req = System.Net.WebRequest.Create(http_path) as System.Net.HttpWebRequest;
                req.Credentials = new System.Net.NetworkCredential(user_name, pass);
                req.Method = "HEAD";
                System.Net.HttpWebResponse res = req.GetResponse() as System.Net.HttpWebResponse;
                System.Net.HttpStatusCode status_code = res.StatusCode;
                res.Close();
                return (status_code == System.Net.HttpStatusCode.OK);
            }
            catch (System.Net.Sockets.SocketException) { return false; }
            catch (Exception) { return false; }
        }

        static void Download_file_from_ftp(string ftp_file_path, string destination_path)
        {
            // Saves the file into destination_path under the remote file's name, creating the
            // folder if needed. The counter is tested with <= 3 after incrementing, so the loop
            // stops at a size match or after four downloads. A file that still mismatches stays in
            // place.
            int file_download_attempts = 0;
            int server_file_size = 0;
            int local_file_size = 0;
            string destination_full_path = destination_path + @"\" + Path.GetFileName(ftp_file_path);

            if (!Directory.Exists(destination_path))
                Directory.CreateDirectory(destination_path);

            API.FtpAPI ftp_api = new API.FtpAPI("<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>");
            server_file_size = ftp_api.File_size(ftp_file_path);

            // check if file size is equal to server file size
            do
            {
                ftp_api.File_download(ftp_file_path, destination_full_path, true, server_file_size);
                local_file_size = (int)new System.IO.FileInfo(destination_path + @"\" + Path.GetFileName(ftp_file_path)).Length;
                file_download_attempts++;
            } while (local_file_size != server_file_size && file_download_attempts <= 3);
        }

        static void Burn_new_software_verion(RobotType robot_type, string baud_rate, string path, string com_port = null)
        {
            // Saves the chosen baud rate first, so it is offered next time. The port is closed,
            // then closed again until Close reports success, before the programmer takes it. The
            // image path, port and baud rate go to the programmer in the eight-entry parameter
            // array. A result of 2 is treated as success for both programmers. Afterwards the port
            // is reopened, telemetry refreshed and notifications checked again.
            Server.Properties.Settings.Default.update_version_baud_rate = baud_rate;
            Server.Properties.Settings.Default.Save();
            Server.Properties.Settings.Default.Upgrade();

            try
            {
                int result = 0;
                string[] par = new string[8];

                if (com_port == null)
                    com_port = Robot_api.Robot_communication_device.Get_port_name();

                // Try to close com
                Robot_api.Robot_communication_device.Close();
                Thread.Sleep(200);
                // Check if connection closed if not try again.
                while (!Robot_api.Robot_communication_device.Close())
                {
                    Thread.Sleep(50);
                }

                // Doubled backslashes in the path are reduced to single ones before the path is
                // handed on.
                path = path.Replace(@"\\", "\\");

                par[0] = "False";       //IsAuto - True/False 
                par[1] = path;          //File Path
                par[2] = com_port;    //COM
                par[3] = "True";        //Is Reset  - True/False 
                par[4] = "COMPort";     //Port Type
                par[5] = baud_rate;     //Baud rate
                par[6] = "0";           //Address - Not in use
                par[7] = "1";           //Port, Not in use - 2


                Add_data_to_log("Burning Path", path);
                Add_data_to_log("Burning Com", com_port);
                Add_data_to_log("Burning Baud Rate", baud_rate);

                switch (robot_type)
                {
                    case RobotType.RS_robot:
                    case RobotType.RC_robot:
                        var programmer = new SW_Version_Programmer.FormMain(par);
                        programmer.Start_programming();

                        // While m_result is 1, the programmer is still working, so progress is
                        // polled every second. Example: 150 of 600 pages gives 25 percent. A total
                        // of 0 gives Infinity or NaN from the double division rather than an
                        // exception.
                        while (programmer.m_result == 1)
                        {
                            Thread.Sleep(LONG_TIME_FOR_ROBOT_RESPONSE);
                            uint received_pages = programmer.Get_received_pages_number();
                            uint total_pages = programmer.Get_total_pages_number();
                            double percentage = (double)(received_pages * 100) / total_pages;

                            Publish(new UpdateProgressBarEvent(ProccesState.burn, percentage, programmer.user_info_str));
                        }
                        Thread.Sleep(SHORT_TIME_FOR_ROBOT_RESPONSE);

                        result = programmer.m_result;
                        Robot_api.Robot_communication_device.Open(5,false);
                        Thread.Sleep(100);
                        Get_robot_telemetry();
                        Thread.Sleep(100);
                        
                        // Result 2 is success. Otherwise the programmer's message is reported, or
                        // the numeric result when there is no message.
                        if (result == 2)
                            Publish(new BurningResponseEvent(true));
                        else if (programmer.user_info_str != "")
                        {
                            Publish(new BurningResponseEvent(false, programmer.user_info_str));
                        }
                        else
                            Publish(new BurningResponseEvent(false, result.ToString()));

                        break;

                    case RobotType.RX_robot:
                        var programmer_stm = new STM_Software_Programmer.FormMain(null);
                        try
                        {
                            programmer_stm.Start(true, par);
                        }
                        catch (Exception)
                        {
                            result = 1;
                        }
                        programmer_stm.Start(true, par);

                        programmer_stm.Software_version_program_start();

                        result = programmer_stm.m_result;
                        // Check if connection is open
                        while (!Robot_api.Robot_communication_device.Open(5, false))
                        {
                            Thread.Sleep(100);
                        }
                        Thread.Sleep(100);
                        Get_robot_telemetry();
                        Thread.Sleep(100);
                        if (result == 2)
                        {
                            bool succeed = false;
                            // Success also needs the robot to answer a dummy command, tried up to
                            // ten times with 300 ms each.
                            for (int index = 0; index < 10; index++)
                            {
                                if (Robot_dummy(300) == true)
                                {
                                    succeed = true;
                                    Publish(new BurningResponseEvent(true));
                                    break;
                                }
                            }
                            if(!succeed)
                                Publish(new BurningResponseEvent(false));
                        }
                        else
                            Publish(new BurningResponseEvent(false));
                        break;
                }

                // Checks for updates again now that telemetry holds the new software test id.
                Check_for_notifications();
            }
            catch (Exception ex)
            {
                Catch_exception(ex, "Burn_new_software_verion");
            }
        }
        #endregion

        #region Get
        static void Sql_server_get_tables()
        {
            // One shared handler switches between three catalogs. The order is: BIT test inputs,
            // outputs and error messages; models; software versions; test types; then commands and
            // results, which attach to the test types just loaded. The debug table is fetched with
            // three of its column names passed to Get_table.
            System.Data.DataTable data_table = new System.Data.DataTable();
            Sql_handler.Database_initial_catalog = "SW_ROBOT_BIT_TESTS";
            data_table = Sql_handler.Get_table("[Test Input Param]");
            Insert_input_param_table_to_list(data_table);
            data_table = Sql_handler.Get_table("[Output Param Name]");
            Insert_output_param_table_to_list(data_table);
            data_table = Sql_handler.Get_table("[Tests Error Messages]");
            Insert_test_error_messages_table_to_list(data_table);

            Sql_handler.Database_initial_catalog = "SW_PRODUCT_LINE";
            data_table = Sql_handler.Get_table("Model");
            Insert_model_table_to_list(data_table);
            Sql_handler.Database_initial_catalog = "SW_ROBOTOOLS";
            data_table = Sql_handler.Get_table("[Software Versions]");
            Insert_software_versions_table_to_list(data_table);
            data_table = Sql_handler.Get_table("[Test Types]");
            Insert_tests_type_table_to_list(data_table);
            data_table = Sql_handler.Get_table("[Test Commands]");
            Insert_test_commands_table_to_list(data_table);
            data_table = Sql_handler.Get_table("[Test Results]");
            Insert_test_results_table_to_list(data_table);
            data_table = Sql_handler.Get_table("[Debug Parameters]", new List<string> { "Debug Type", "Row Prefix", "Debug Row Number" });
            Insert_debug_info_table_to_list(data_table);
        }

        public static void Insert_input_param_table_to_list(System.Data.DataTable data_table)
        {
            // Rebuilds the list; a DBNull column leaves its field at the default. Up to 50
            // numbered name and value pairs are read, stopping at the first empty name. The (int)
            // casts unbox, so these columns must hold Int32 values, and a value is needed wherever
            // its name is present.
            GlobalVariables.Bit_input_params_table = new List<BitTestInputParam>();

            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                BitTestInputParam current = new BitTestInputParam();
                if (!(current_row["Product Family ID"] is DBNull))
                    current.robot_type = (int)current_row["Product Family ID"];
                if (!(current_row["Test ID"] is DBNull))
                    current.test_id = (int)current_row["Test ID"];
                if (!(current_row["Test Name"] is DBNull))
                    current.test_name = current_row["Test Name"].ToString();
                if (!(current_row["Software Release ID"] is DBNull))
                    current.software_release_id = (int)current_row["Software Release ID"];
                if (!(current_row["Software Test ID"] is DBNull))
                    current.software_test_id = (int)current_row["Software Test ID"];
                if (!(current_row["Mainboard ID"] is DBNull))
                    current.mainboard_id = (int)current_row["Mainboard ID"];
                if (!(current_row["API version ID"] is DBNull))
                    current.api_version_id = (int)current_row["API version ID"];

                for (int index_n = 1; index_n <= 50; index_n++)
                {
                    if (!(current_row["Input Param " + index_n + " Name"] is DBNull))
                    {
                        BitTestInputParam.InputParam param = new BitTestInputParam.InputParam(

                            current_row["Input Param " + index_n + " Name"].ToString(),
                            (int)current_row["Input Param " + index_n + " Value"]);

                        current.input_params.Add(param);
                    }
                    else
                    {
                        break;
                    }
                }
                Bit_input_params_table.Add(current);
            }
        }

        public static void Insert_output_param_table_to_list(System.Data.DataTable data_table)
        {
            // Same layout as the input table but with names only: up to 50, stopping at the first
            // empty one.
            GlobalVariables.Bit_output_params_table = new List<BitTestOutputParam>();

            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                BitTestOutputParam current = new BitTestOutputParam();
                if (!(current_row["Product Family ID"] is DBNull))
                    current.robot_type = (int)current_row["Product Family ID"];
                if (!(current_row["Test ID"] is DBNull))
                    current.test_id = (int)current_row["Test ID"];
                if (!(current_row["Test Name"] is DBNull))
                    current.test_name = current_row["Test Name"].ToString();

                for (int index_n = 1; index_n <= 50; index_n++)
                {
                    if (!(current_row["Output Param " + index_n + " Name"] is DBNull))
                    {
                        string param_name = current_row["Output Param " + index_n + " Name"].ToString();

                        current.output_param_names.Add(param_name);
                    }
                    else
                    {
                        break;
                    }
                }
                Bit_output_params_table.Add(current);
            }
        }

        public static void Insert_test_error_messages_table_to_list(System.Data.DataTable data_table)
        {
            // Rebuilds the error message list, one entry per row. Get_bit_error_messages builds
            // its bit map from these entries.
            GlobalVariables.Bit_test_error_messages_table = new List<BitTestErrorMessage>();

            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                BitTestErrorMessage current = new BitTestErrorMessage();
                if (!(current_row["Product Family ID"] is DBNull))
                    current.robot_type = (int)current_row["Product Family ID"];
                if (!(current_row["Test ID"] is DBNull))
                    current.test_id = (int)current_row["Test ID"];
                if (!(current_row["Error Bit Number"] is DBNull))
                    current.error_bit_number = (int)current_row["Error Bit Number"];
                if (!(current_row["Message"] is DBNull))
                    current.message = current_row["Message"].ToString();

                Bit_test_error_messages_table.Add(current);

            }


        }


        public static void Insert_tests_type_table_to_list(System.Data.DataTable data_table)
        {
            // Rebuilding this list also drops the commands and results attached earlier; the next
            // two loaders add them again. The release and test ids go through int.Parse of their
            // text, so they accept numeric or text columns. The configuration text becomes a list
            // of ints.
            GlobalVariables.Tests_type_table = new List<TestType>();

            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                TestType current = new TestType();
                if (!(current_row["Test ID"] is DBNull))
                    current.Test_id = (int)current_row["Test ID"];
                if (!(current_row["Test Name"] is DBNull))
                    current.Test_name = current_row["Test Name"].ToString();
                if (!(current_row["Robot Type"] is DBNull))
                    current.Robot_type = (int)current_row["Robot Type"];
                if (!(current_row["Robot Configuration"] is DBNull))
                    current.Robot_configuration = GlobalFunctions.Convert_db_string_format_to_List_int(current_row["Robot Configuration"].ToString());
                if (!(current_row["Software Release ID"] is DBNull))
                    current.Software_release_id = int.Parse(current_row["Software Release ID"].ToString());
                if (!(current_row["Software Test ID"] is DBNull))
                    current.Software_test_id = int.Parse(current_row["Software Test ID"].ToString());
                if (!(current_row["Mainboard ID"] is DBNull))
                    current.Mainboard_id = (int)current_row["Mainboard ID"];
                if (!(current_row["API version ID"] is DBNull))
                    current.Api_version_id = (int)current_row["API version ID"];
                if (!(current_row["Button Text"] is DBNull))
                    current.Button_text = current_row["Button Text"].ToString();
                if (!(current_row["Button Image Path"] is DBNull))
                    current.Button_image_path = current_row["Button Image Path"].ToString();
                if (!(current_row["Show In Tests"] is DBNull))
                    current.Show_in_tests = (bool)current_row["Show In Tests"];
                if (!(current_row["Show In Calibrations"] is DBNull))
                    current.Show_in_calibrations = (bool)current_row["Show In Calibrations"];
                if (!(current_row["Show In Bit Tests"] is DBNull))
                    current.Show_in_bit_test = (bool)current_row["Show In Bit Tests"];
                if (!(current_row["Show In Bit Calibration"] is DBNull))
                    current.Show_in_bit_calibration = (bool)current_row["Show In Bit Calibration"];
                if (!(current_row["Test Image Path"] is DBNull))
                    current.Test_image_path = current_row["Test Image Path"].ToString();
                if (!(current_row["Test Message"] is DBNull))
                    current.Test_message = current_row["Test Message"].ToString();

                Tests_type_table.Add(current);
            }
        }

        public static void Insert_test_commands_table_to_list(System.Data.DataTable data_table)
        {
            // Nothing is reset here. Each command is appended to Test_commands of the test with
            // its Test ID, so Tests_type_table must be freshly loaded and hold every referenced
            // test. Otherwise Find returns null and the call throws.
            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                TestCommandType command = new TestCommandType();
                if (!(current_row["Test ID"] is DBNull))
                    command.Test_id = (int)current_row["Test ID"];
                if (!(current_row["Command Id"] is DBNull))
                    command.Command_id = (int)current_row["Command Id"];
                if (!(current_row["Command Function Id"] is DBNull))
                    command.Command_function = (TestFunctions)current_row["Command Function Id"];
                if (!(current_row["Command Name"] is DBNull))
                    command.Command_name = current_row["Command Name"].ToString();
                if (!(current_row["Api Message Id"] is DBNull))
                    command.Api_message_id = (int)current_row["Api Message Id"];
                if (!(current_row["Api Test ID"] is DBNull))
                    command.Api_test_id = (int)current_row["Api Test ID"];
                if (!(current_row["Api Test Type"] is DBNull))
                    byte.TryParse(current_row["Api Test Type"].ToString(), out command.Api_test_type);
                if (!(current_row["Wait For Result"] is DBNull))
                    command.Wait_for_result = (bool)current_row["Wait For Result"];
                if (!(current_row["Parameters To Change"] is DBNull))
                    command.Parameters_to_change = current_row["Parameters To Change"].ToString();
                if (!(current_row["User Message"] is DBNull))
                    command.User_message = current_row["User Message"].ToString();
                if (!(current_row["Image Path"] is DBNull))
                    command.Image_path = current_row["Image Path"].ToString();
                if (!(current_row["Pass Next Command"] is DBNull))
                    command.Pass_next_command = (int)current_row["Pass Next Command"];
                if (!(current_row["Fail Next Command"] is DBNull))
                    command.Fail_next_command = current_row["Fail Next Command"].ToString();
                if (!(current_row["Pass User Message"] is DBNull))
                    command.Pass_user_message = current_row["Pass User Message"].ToString();
                if (!(current_row["Pass Image Path"] is DBNull))
                    command.Pass_Image_Path = current_row["Pass Image Path"].ToString();
                if (!(current_row["Fail User Message"] is DBNull))
                    command.Fail_user_message = current_row["Fail User Message"].ToString();
                if (!(current_row["Fail Image Path"] is DBNull))
                    command.Fail_Image_Path = current_row["Fail Image Path"].ToString();
                if (!(current_row["Ok Button Text"] is DBNull))
                    Enum.TryParse<DialogsUserButton>(current_row["Ok Button Text"].ToString(), out command.Ok_button_text);
                if (!(current_row["Cancel Button Text"] is DBNull))
                    Enum.TryParse<DialogsUserButton>(current_row["Cancel Button Text"].ToString(), out command.Cancel_button_text);
                if (!(current_row["Internal Command ID"] is DBNull))
                    command.Internal_command_id = (int)current_row["Internal Command ID"];
                if (!(current_row["Internal Test ID"] is DBNull))
                    command.Internal_test_id = (int)current_row["Internal Test ID"];
                if (!(current_row["Max Communication Retry"] is DBNull))
                    command.Max_communication_retry = (int)current_row["Max Communication Retry"];
                if (!(current_row["Delay"] is DBNull))
                    command.Delay = (int)current_row["Delay"];
                if (!(current_row["Is Cancel Button Stop Test"] is DBNull))
                    command.Is_cancel_button_stop_test = (bool)current_row["Is Cancel Button Stop Test"];

                GlobalVariables.Tests_type_table.Find(test => test.Test_id == command.Test_id).Test_commands.Add(command);
            }
        }

        public static void Insert_test_results_table_to_list(System.Data.DataTable data_table)
        {
            // Each result goes to the command with its Command Id inside the test with its Test
            // Id, and both must already exist.
            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                TestResultType test_result = new TestResultType();
                if (!(current_row["Test Id"] is DBNull))
                    test_result.Test_id = (int)current_row["Test Id"];
                if (!(current_row["Command Id"] is DBNull))
                    test_result.Command_id = (int)current_row["Command Id"];
                if (!(current_row["Result Name"] is DBNull))
                    test_result.Result_name = current_row["Result Name"].ToString();
                if (!(current_row["Result Index"] is DBNull))
                    test_result.Result_index = (int)current_row["Result Index"];
                if (!(current_row["Min Expected Value"] is DBNull))
                    test_result.Min_expected_value = (int)current_row["Min Expected Value"];
                if (!(current_row["Max Expected Value"] is DBNull))
                    test_result.Max_expected_value = (int)current_row["Max Expected Value"];
                if (!(current_row["Analize Function"] is DBNull))
                    test_result.Analize_function = (ResultAnalizeFunction)current_row["Analize Function"];
                if (!(current_row["Sampling Time"] is DBNull))
                    test_result.Sampling_time = (int)current_row["Sampling Time"];
                if (!(current_row["Sampling Number"] is DBNull))
                    test_result.Sampling_number = (int)current_row["Sampling Number"];
                if (!(current_row["Sampling Delay"] is DBNull))
                    test_result.Sampling_delay = (int)current_row["Sampling Delay"];
                if (!(current_row["Sampling Timeout"] is DBNull))
                    test_result.Sampling_timeout = (int)current_row["Sampling Timeout"];
                if (!(current_row["Required Value Min"] is DBNull))
                    test_result.Required_value_min = (int)current_row["Required Value Min"];
                if (!(current_row["Required Value Max"] is DBNull))
                    test_result.Required_value_max = (int)current_row["Required Value Max"];

                GlobalVariables.Tests_type_table.Find(test => test.Test_id == test_result.Test_id).Test_commands.Find(command => command.Command_id == test_result.Command_id).Test_Results.Add(test_result);
            }
        }

        public static void Insert_model_table_to_list(System.Data.DataTable data_table)
        {
            // Rebuilds the model list from scratch, with DBNull columns leaving fields at their
            // defaults.
            GlobalVariables.Robot_models_table = new List<RobotModel>();

            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                RobotModel current = new RobotModel();
                if (!(current_row["product family id"] is DBNull))
                    current.robot_type = (int)current_row["product family id"];
                if (!(current_row["model id"] is DBNull))
                    current.model_id = (int)current_row["model id"];
                if (!(current_row["model name"] is DBNull))
                    current.model_name = current_row["model name"].ToString();
                if (!(current_row["product line name"] is DBNull))
                    current.product_line_name = current_row["product line name"].ToString();

                Robot_models_table.Add(current);
            }
        }

        public static void Insert_software_versions_table_to_list(System.Data.DataTable data_table)
        {
            // Mainboard versions and the ESB list are stored as text and converted by
            // GlobalFunctions. Get_Software_Update_Event and Set_robot_type search these lists.
            GlobalVariables.Software_version_table = new List<SoftwareVerions>();
            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                SoftwareVerions current = new SoftwareVerions();
                if (!(current_row["Robot Type"] is DBNull))
                    current.Robot_type = (int)current_row["Robot Type"];
                if (!(current_row["Configuration"] is DBNull))
                    current.Configuration = (int)current_row["Configuration"];
                if (!(current_row["Mainboard Versions"] is DBNull))
                    current.Mainboard_versions = GlobalFunctions.Convert_db_string_format_to_List_int(current_row["Mainboard Versions"].ToString());
                if (!(current_row["Software Version Path"] is DBNull))
                    current.Software_version_path = current_row["Software Version Path"].ToString();
                if (!(current_row["Software Version Release Id"] is DBNull))
                    current.software_version_release_id = (int)current_row["Software Version Release Id"];
                if (!(current_row["Software Version Test Id"] is DBNull))
                    current.software_version_test_id = (int)current_row["Software Version Test Id"];
                if (!(current_row["ESB"] is DBNull))
                    current.esb = GlobalFunctions.Convert_db_string_format_to_List(current_row["ESB"].ToString());
                if (!(current_row["Comments"] is DBNull))
                    current.comments = current_row["Comments"].ToString();
                GlobalVariables.Software_version_table.Add(current);
            }
        }

        public static void Insert_debug_info_table_to_list(System.Data.DataTable data_table)
        {
            GlobalVariables.Debug_info_Table = new List<DebugInfoType>();

            foreach (System.Data.DataRow current_row in data_table.Rows)
            {
                DebugInfoType current = new DebugInfoType();
                if (!(current_row["product family id"] is DBNull))
                    current.Robot_type = (RobotType)current_row["product family id"];
                if (!(current_row["Debug Type"] is DBNull))
                    current.Debug_id = (int)current_row["Debug Type"];
                if (!(current_row["Row Prefix"] is DBNull))
                    current.Row_prefix = current_row["Row Prefix"].ToString();
                if (!(current_row["Debug Row Number"] is DBNull))
                    current.Debug_row_number = (int)current_row["Debug Row Number"];
                if (!(current_row["Debug Row Param Count"] is DBNull))
                    current.Debug_row_param_count = (int)current_row["Debug Row Param Count"];
                if (!(current_row["Debug String"] is DBNull))
                    current.Debug_string = current_row["Debug String"].ToString();
                if (!(current_row["Debug Group Name"] is DBNull))
                    current.Debug_gruop_name = current_row["Debug Group Name"].ToString();
                
                // Each row keeps up to 150 parameter names, stopping at the first empty column.
                // Set_robot_gebug_parameter_visibility changes their visibility later.
                for (int index_n = 1; index_n <= 150; index_n++)
                {
                    if (!(current_row["Param " + index_n] is DBNull))
                        current.Debug_data.Add(new DebugInfoType.DebugParametersType() { Name = current_row["Param " + index_n].ToString() });
                    else
                        break;
                }

                Debug_info_Table.Add(current);
            }
            // Each row then gets the number of rows sharing its debug id, counted across all robot
            // types. Example: three rows with Debug Type 2 each get a Debug_row_count of 3.
            for (int i = 0; i < Debug_info_Table.Count(); i++)
            {
                Debug_info_Table[i].Debug_row_count = Debug_info_Table.FindAll(same_debug_type => same_debug_type.Debug_id == Debug_info_Table[i].Debug_id).Count();
            }
        }
        #endregion
    }
}
