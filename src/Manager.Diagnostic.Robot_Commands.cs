/*
 * Robot commands and queries for Manager, most built on one pattern: reset a wait handle, send a
 * request through Robot_api, wait with a timeout, then read the answer from the shared
 * Response_info list at the slot of its API message id. EEPROM strings and parameters are read
 * with retries, parameters in blocks of up to 36, and the results go into GlobalVariables tables
 * and out as events. Test starts set Is_bit_test, so Test_result_handler routes results to the
 * matching Testing handler. Longer procedures, mainboard replacement and software burning, chain
 * these calls with fixed delays and report through events.
 */
using static GlobalVariables;
using Server.API;
using Server.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Server
{
    public static partial class Manager
    {
        /// <summary>
        /// enter the index of the run response_info list and search for the answer
        /// </summary>
        public static string Get_robot_eeprom_string_value_by_id(int parameter_id)
        {
            // Sends nothing. It reads the string stored for parameter_id in the eeprom_string_get
            // slot by an earlier read, so Get_robot_eeprom_strings must have fetched that index
            // first.
            return Response_info[Get_robot_api_message_id("eeprom_string_get")].api_parameters[parameter_id].parameter_string;
        }

        /// <returns>-1 if timeout</returns>
        public static long Get_robot_eeprom_parameter_value_by_index(short param_index)
        {
            // Allows two attempts of 200 ms each; -1 signals that neither got an answer.
            if (Get_robot_eeprom_parameter_by_index(param_index, 2))
                return API.RobotAPI.Requested_eeprom_param_value;
            else
                return -1;
        }

        public static bool Get_robot_eeprom_parameter_by_index(short param_index, int max_retries = 2)
        {
            bool success = false;



            // Each attempt resets the handle before sending, so an earlier signal cannot satisfy
            // the wait. It then waits TIME_FOR_ROBOT_RESPONSE (200 ms). With the default of 2, the
            // request goes out at most twice. A max_retries of 0 or less sends nothing and returns
            // false.
            while (!success && max_retries > 0)
            {
                Robot_api.Eeprom_params_received.Reset();
                Robot_api.Robot_get_eeprom_param(param_index);

                if (Robot_api.Eeprom_params_received.WaitOne(TIME_FOR_ROBOT_RESPONSE))
                {
                    // On success the value and its name are published. The name lookup throws
                    // KeyNotFoundException when param_index is missing from the names dictionary.
                    Publish(new EepromParameterResponseEvent(param_index, API.RobotAPI.Requested_eeprom_param_value, Get_robot_eeprom_param_names()[param_index]));
                    success = true;
                    break;
                }
                max_retries--;
            }
            return success;
        }

        public static bool Get_robot_eeprom_parameters(bool get_default_params = false, short first_param_index = 0, short last_param_index = -1, int max_retries = 20)
        {
            bool success = true;
            short number_of_params_received = 0;
            short eeprom_params_number = last_param_index;
            int retries = max_retries;
            // The start event (success null, start flag true) is published only for current
            // values, not for defaults.
            if (!get_default_params)
                Publish(new EepromParametersResponseEvent(Response_info, GlobalVariables.Eeprom_param_values, null, last_param_index == -1, true));

            // With -1 the robot is asked how many parameters it has. If no answer arrives within
            // 500 ms, the highest EepromParameterId value is used as the count instead.
            if (last_param_index == -1)
            {
                Api_params_returned.Reset();
                Robot_miscellaneous("eeprom_param_id_number", null, false, SHORT_TIME_FOR_ROBOT_RESPONSE);
                if (Api_params_returned.WaitOne(SHORT_TIME_FOR_ROBOT_RESPONSE))
                {
                    eeprom_params_number = (short)Response_info[Get_robot_api_message_id("miscellaneous")].api_parameters[Get_index_of_enum_value("MiscellaneousEepromParameterId", "eeprom_param_number")].parameter;
                    GlobalVariables.Number_of_eeproms_in_robot = eeprom_params_number;
                }
                else
                    eeprom_params_number = (short)Get_max_value_of_enum("EepromParameterId");
            }

            Robot_api.Eeprom_params_received.Reset();

            int api_message_id = Get_robot_api_message_id("eeprom_params_get");

            if (get_default_params)
            {
                api_message_id = Get_robot_api_message_id("eeprom_default_params_get");
            }

            // The range is inclusive, so count - first + 1 values are needed. Each request runs
            // from the next missing index to at most 35 indices further, capped at the count.
            // Example: count 100 from index 0 asks for 0-35, then 36-71, then 72-100, assuming
            // full answers each time.
            while (number_of_params_received < eeprom_params_number - first_param_index + 1 && retries != 0)
            {
                short last_param = (short)Math.Min(first_param_index + number_of_params_received + 35, eeprom_params_number);
                Robot_api.Robot_get_eeprom_params(api_message_id, (short)(first_param_index + number_of_params_received), last_param, get_default_params, false, SHORT_TIME_FOR_ROBOT_RESPONSE);
                if (Robot_api.Eeprom_params_received.WaitOne(TIME_FOR_ROBOT_RESPONSE))
                {
                    // Slot 0 of the answer holds how many values came back; the values themselves
                    // follow from slot 1.
                    int temp_params_num_received = (int)Response_info[api_message_id].api_parameters[0].parameter;
                    // An answer shorter than requested uses up a retry, but its values are still
                    // stored and counted.
                    if (temp_params_num_received < last_param - first_param_index - number_of_params_received)
                    {
                        retries--;
                    }
                    for (int parameter_index = 0; parameter_index < temp_params_num_received; parameter_index++)
                    {
                        var temp_param_value = (int)Response_info[api_message_id].api_parameters[parameter_index + 1].parameter;
                        // Values are matched to Eeprom_param_values by Parameter_id. An id with no
                        // entry in that list is skipped but still counts as received.
                        var param_index = Eeprom_param_values.FindIndex(x => x.Parameter_id == first_param_index + number_of_params_received + parameter_index);

                        if(param_index != -1)
                        {
                            if (get_default_params)
                                Eeprom_param_values[param_index].Parameter_default_value = temp_param_value;
                            else
                                Eeprom_param_values[param_index].Parameter_value = temp_param_value;
                        }
                    }

                    number_of_params_received += (short)temp_params_num_received;
                }
                else
                {
                    retries--;
                }
            }
            // Success needs at least count - first + 1 values. Timeouts and short answers can use
            // up max_retries (default 20) before that.
            if (number_of_params_received <= eeprom_params_number - first_param_index)
                success = false;
            if (!get_default_params)
                Publish(new EepromParametersResponseEvent(Response_info, GlobalVariables.Eeprom_param_values, success, last_param_index == -1, false));
            return success;
        }

       
        /// <summary>
        /// Runs on the background thread when Robot_get_setting_enable is set. It reads strings,
        /// then default values, then current values. Received_all_robot_settings becomes true only
        /// when all three reads succeeded.
        /// </summary>
        static void Get_robot_settings()
        {
            GlobalVariables.Received_all_robot_settings = false;
            bool string_success = Get_robot_eeprom_strings(0, -1);
            Thread.Sleep(10);
            bool default_param_success = Get_robot_eeprom_parameters(true, 0, -1);
            Thread.Sleep(10);
            bool param_success = Get_robot_eeprom_parameters(false, 0, -1);

            if (string_success & param_success & default_param_success)
            {
                GlobalVariables.Received_all_robot_settings = true;
            }
        }


        public static List<DebugInfoType> Get_robot_gebug_setting(int debug_type)
        {

            // Returns the debug table rows for the current robot type and the given debug id.
            return GlobalVariables.Debug_info_Table.FindAll(y => y.Robot_type == Robot_info.Robot_type && y.Debug_id == debug_type);
        }

        public static List<DebugInfoType.DebugParametersType> Get_robot_gebug_enable_parameter(int debug_type)
        {
            // Collects the parameters marked Show_param from every matching row, in row order.
            // Set_robot_gebug_parameter_visibility changes those marks.
            List<DebugInfoType> debug_param_row = GlobalVariables.Debug_info_Table.FindAll(
                current_debug_type => current_debug_type.Robot_type == Robot_info.Robot_type && 
                current_debug_type.Debug_id == debug_type);

            List<DebugInfoType.DebugParametersType> enable_debug_param_list = new List<DebugInfoType.DebugParametersType>();

            foreach (DebugInfoType row in debug_param_row)
            {
                enable_debug_param_list.AddRange(row.Debug_data.FindAll(debug_param => debug_param.Show_param));
            }

            return enable_debug_param_list;
        }

        static void Get_robot_analog_data()
        {
            // Waits up to 200 ms for the answer, then publishes the current Response_info and
            // analog dictionary whether or not the answer arrived.
            Api_params_returned.Reset();
            Robot_api.Robot_get_analog_data();
            Api_params_returned.WaitOne(TIME_FOR_ROBOT_RESPONSE);
            Publish(new AnalogDataResponseEvent(Response_info, GlobalVariables.Analog_data_dictionary));
        }

        public static long Get_robot_telemetry_by_index(int index, bool send_new_request_to_robot = false)
        {
            // With a refresh, Get_robot_telemetry is called before the counter is tested. A robot
            // that never answers therefore gets eleven requests before -1 is returned. Without a
            // refresh, the value comes from the last stored telemetry answer.
            if (send_new_request_to_robot)
            {
                int retry = 0;
                while (!Get_robot_telemetry() && retry < 10)
                {
                    retry++;
                }
                if (retry == 10)
                {
                    return -1;
                }
            }
            return Response_info[Get_index_of_enum_value("ApiMessageId", "telemetry")].api_parameters[index].parameter;
        }

        public static bool Get_robot_telemetry()
        {
            // Sends only while a robot is connected, and waits 500 ms. The software test id is
            // copied into Robot_info from the telemetry slot named in Telemetry_data_dictionary;
            // the update check compares it with the version table.
            if (Robot_info.Is_connected)
            {
                Api_params_returned.Reset();
                Robot_api.Robot_get_telemetry();
                if (Api_params_returned.WaitOne(SHORT_TIME_FOR_ROBOT_RESPONSE))
                {
                    Robot_info.Software_test_id = (int)Response_info[Get_robot_api_message_id("telemetry")].api_parameters[GlobalVariables.Telemetry_data_dictionary["software_version_test_id"]].parameter;
                    Publish(new TelemetryResponseEvent(Response_info, GlobalVariables.Telemetry_data_dictionary));
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }
        static bool Get_robot_eeprom_strings(int first_string_index = 0, int last_string_index = -1)
        {
            bool success = true;
            // Strings are read one at a time over an inclusive index range. -1 as the last index
            // asks the robot for its string count, or falls back to the highest EepromStringId
            // value.
            if (last_string_index == -1)
            {
                Api_params_returned.Reset();
                Robot_miscellaneous("eeprom_param_id_number", null, false, SHORT_TIME_FOR_ROBOT_RESPONSE);
                if (Api_params_returned.WaitOne(SHORT_TIME_FOR_ROBOT_RESPONSE))
                {
                    last_string_index = (int)Response_info[Get_robot_api_message_id("miscellaneous")].api_parameters[Get_index_of_enum_value("MiscellaneousEepromParameterId", "eeprom_string_number")].parameter;
                }
                else
                {
                    last_string_index = Get_max_value_of_enum("EepromStringId");
                }
            }
            for (int string_index = first_string_index; string_index <= last_string_index; ++string_index)
            {
                int retry = 4;

                Api_params_returned.Reset();
                Robot_api.Robot_get_eeprom_string(string_index,false,SHORT_TIME_FOR_ROBOT_RESPONSE);
                // A request is sent again when no answer arrives within 500 ms, or when the answer
                // carries a different string id, such as a late reply to an earlier index. Each
                // string gets up to five sends. Once all four resends are used, the whole read
                // counts as failed, but the loop goes on to the next index.
                while ((!Api_params_returned.WaitOne(SHORT_TIME_FOR_ROBOT_RESPONSE) || Robot_api.Received_string_id != string_index) && (retry > 0))
                {
                    Api_params_returned.Reset();
                    Robot_api.Robot_get_eeprom_string(string_index,false,SHORT_TIME_FOR_ROBOT_RESPONSE);
                    retry--;
                }
                if (retry == 0)
                    success = false;
            }
            // The robot serial number is refreshed from its slot after every call, even one that
            // read a single other string.
            Robot_info.Robot_serial_number = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[GlobalVariables.Eeprom_string_dictionary["API_EEPROM_STRING_ID_ROBOT_SERIAL_NUMBER"]].parameter_string;
            Publish(new EepromStringResponseEvent(Response_info , GlobalVariables.Eeprom_string_dictionary , success));
            return success;
        }



        #region Get
        /// <summary>
        /// Get consolidated Robot parameter, check null before use
        /// </summary>
        /// <returns>Robot parameters</returns>
        public static RobotConfigurationInfo Get_robot_info()
        {
            // Returns the shared object itself, not a copy, and null while no robot is connected.
            if (Robot_info.Is_connected)
                return Robot_info;
            else
                return null;
        }

        /// <summary>
        /// Get Robot consolidated configuraion
        /// </summary>
        /// <returns>Robot Configuration</returns>
        public static int Get_robot_configuration()
        {
            return Robot_info.Robot_configuration;
        }

        /// <summary>
        /// Get Robot debug misc bitmap, used to enable extra debug info
        /// </summary>
        public static void Get_robot_debug_misc_bitmap()
        {
            // Only sends the request; the answer is handled by the robot API's response path.
            Robot_api.Robot_get_debug_misc_bitmap(0);
        }

        /// <summary>
        /// Get index of current API message id in enum
        /// </summary>
        /// <param name="name">API message name</param>
        /// <returns>Index</returns>
        public static int Get_robot_api_message_id(string name)
        {
            // Uses the same type lookup as Get_index_of_enum_value. Enum.Parse throws
            // ArgumentException for an unknown name rather than returning -1.
            return (int)Enum.Parse(Type.GetType(Robot_api.GetType().ToString() + "+ApiMessageId"), name);
        }

        /// <summary>
        /// Get name of API message id in enum
        /// </summary>
        /// <param name="value">Value of enum</param>
        /// <returns>Enum id name</returns>
        public static string Get_robot_api_message_id(int value)
        {
            // Enum.GetName returns null when the value has no name in the enum.
            return Enum.GetName(Type.GetType(Robot_api.GetType().ToString() + "+ApiMessageId"), value);
        }

        /// <summary>
        /// Get robot EEPROM parameters names
        /// </summary>
        /// <returns>Parameters names list</returns>
        public static Dictionary<int, string> Get_robot_eeprom_param_names()
        {
            return Robot_api.Get_eeprom_param_names();
        }

        /// <summary>
        /// Get robot EEPROM Strings names
        /// </summary>
        /// <returns>EEPROM Strings names</returns>
        public static Dictionary<int, string> Get_robot_eeprom_string_names()
        {
            return Robot_api.Get_eeprom_string_names();
        }

        /// <summary>
        /// Get robot Miscellaneous names
        /// </summary>
        /// <returns>Miscellaneous names</returns>
        public static Dictionary<int, string> Get_robot_miscellaneous_names()
        {
            return Robot_api.Get_miscellaneous_names();
        }

        /// <summary>
        /// Return the bit name from enum
        /// </summary>
        public static List<string> Get_robot_bits(RobotType robot_type)
        {
            // The enum is chosen by the robot_type argument, not by the current Robot_api.
            // RobotType.None gives an empty list.
            List<string> bits_list = new List<string>();
            switch (robot_type)
            {
                case RobotType.RS_robot:
                    foreach (RsAPI.BitNormalNumber item in Enum.GetValues(typeof(RsAPI.BitNormalNumber)))
                    {
                        bits_list.Add(item.ToString());
                    }
                    break;
                case RobotType.RC_robot:
                    foreach (RcAPI.BitNormalNumber item in Enum.GetValues(typeof(RcAPI.BitNormalNumber)))
                    {
                        bits_list.Add(item.ToString());
                    }
                    break;
                case RobotType.RX_robot:
                    foreach (RxAPI.BitNormalNumber item in Enum.GetValues(typeof(RxAPI.BitNormalNumber)))
                    {
                        bits_list.Add(item.ToString());
                    }
                    break;
            }
            return bits_list;
        }
        #endregion
        #region Set
        public static bool Get_robot_debug_enable()
        {
            return Robot_get_debug_enable;
        }

        public static void Set_robot_gebug_parameter_visibility(int debug_type, string param_name, bool is_enable)
        {
            List<DebugInfoType> debug_param_row = GlobalVariables.Debug_info_Table.FindAll(
                current_debug_type => current_debug_type.Robot_type == Robot_info.Robot_type && 
                current_debug_type.Debug_id == debug_type);

            // Takes the first matching row that contains a parameter with this name; indexing [0]
            // throws when no row has it. The change is made only in the shared table in memory.
            DebugInfoType current_debug_param_row = debug_param_row.Where(current_row => current_row.Debug_data.Find(current_param => current_param.Name == param_name) != null).ToList()[0];

            current_debug_param_row.Debug_data.Find(current_param => current_param.Name == param_name).Show_param = is_enable;
        }

        public static void Set_robot_debug_misc_bitmap(uint param_value)
        {
             // The value is cached so that Robot_debug_enable can send it again when debug output
             // is switched back on.
             Robot_api.Robot_set_debug_misc_bitmap(param_value);
             robot_debug_bitmap = param_value;
        }

        public static void Set_robot_eeprom_param(int param_id, uint param_value)
        {
            Robot_api.Robot_set_eeprom_param(param_id, param_value);
        }

        public static bool Set_robot_eeprom_string(int eeprom_string_id, string eeprom_string_value)
        {
            // After a successful write, only that one string is read back. This refreshes
            // Response_info and publishes the new value.
            if (Robot_api.Robot_set_eeprom_string(eeprom_string_id, eeprom_string_value))
            {
                Get_robot_eeprom_strings(eeprom_string_id, eeprom_string_id);
                return true;
            }
            else
                return false;
        }

        public static void Set_robot_date_time()
        {
            Robot_api.Set_robot_date_time();

            // Pressing the “Stop” button on the RC robot will close the menu options so that the control is returned to the “HOME” screen
            if (Robot_info.Robot_type == RobotType.RC_robot)
            {
                Thread.Sleep(200);
                Robot_fake_button_press((byte)Get_index_of_enum_value("RobotButtonsIndex", "button_stop_cancel"));
            }
        }
        #endregion

        public static async Task Start_test(int test_id)
        {
            // Clearing Is_bit_test before starting routes this test's results to the diagnostic
            // handler.
            Is_bit_test = false;
            Testing.Set_Device_under_test(Robot_api, DeviceType.Robot);
            await Testing.Start_test(test_id);
        }

        public static void Start_bit_test(byte test_type, string test_name, Dictionary<int , string> param_to_change = null)
        {
            // The flag and fresh error lists are set before the robot is told to start, so results
            // that arrive quickly are routed and stored correctly. The overload below does the
            // same with a test id instead of a name.
            Is_bit_test = true;
            GlobalVariables.Bit_errors_messages = new List<string>();
            GlobalVariables.Bit_test_errors_bit = new List<int>();
            Robot_api.Robot_start_bit(test_type, test_name, param_to_change);
        }

        public static void Start_bit_test(byte test_type, int test_id, Dictionary<int, string> param_to_change = null)
        {
            Is_bit_test = true;
            GlobalVariables.Bit_errors_messages = new List<string>();
            GlobalVariables.Bit_test_errors_bit = new List<int>();
            Robot_api.Robot_start_bit(test_type, test_id, param_to_change);
        }

        public static void User_response_ready(DialogsUserButton user_selected_button)
        {
            Testing.User_response_ready(user_selected_button);
        }

        public static void Test_result_handler(int bit_test_id, List<string> output_names, List<string> output_values, long bit_errors, long bit_warnings , bool smart_test)
        {
            // The route depends on which start method ran last.
            if (Is_bit_test)
                Testing.Bit_result_handler(bit_test_id, output_names, output_values, bit_errors, bit_warnings);
            else
                Testing.Diagnostic_bit_result_handler(bit_errors, bit_warnings , smart_test);
        }

        public static void Get_bit_test_input_params(int test_type)
        {
            List<string> param_names = new List<string>();
            List<string> params_values = new List<string>();
            // Collects the parameters of every row matching the current robot type and test id, so
            // several rows for one test are joined. Names and values are published as two parallel
            // lists in the same order.
            foreach (var current_single_input_params_table in GlobalVariables.Bit_input_params_table)
            {
                if (current_single_input_params_table.robot_type == (int)Robot_info.Robot_type &&
                    current_single_input_params_table.test_id == test_type)
                {

                    foreach (var param in current_single_input_params_table.input_params)
                    {
                        param_names.Add(param.param_name);
                        params_values.Add(param.param_value.ToString());
                    }
                }
            }
            Manager.Publish(new BitTestInputsEvent(param_names, params_values));
        }

        /// <summary>
        /// This method checks each bit of the error number and finds
        /// the corresponding messages for each bit from the messages table
        /// </summary>
        public static List<string> Get_bit_error_messages(string bit_test_type, RobotType robot_type, long error_number)
        {
            // The name becomes a test id through the current robot's BitNormalNumber enum. An
            // unknown name gives -1, which matches no table row and yields an empty list.
            return Get_bit_error_messages(Get_index_of_enum_value("BitNormalNumber", bit_test_type), robot_type, error_number);
        }

        public static List<string> Get_bit_error_messages(int bit_test_id, RobotType robot_type, long error_number)
        {
            // Builds a map from bit number to message for this test and robot type, then tests
            // bits 0 to 31 of error_number with a mask shifted left once per step; higher bits are
            // ignored. Messages come out in ascending bit order, and set bits without a message
            // are skipped. Example: error 10 (binary 1010) gives the messages for bits 1 and 3.
            // Two rows with the same bit number for one test make Dictionary.Add throw.
            long temp_error_number = 0x0000000000000001;
            int max_of_errors = 32;

            Dictionary<int, string> error_messages = new Dictionary<int, string>();

            /* This dictionary contains all the test errors from this certain test only */
            foreach (var row_of_error in Bit_test_error_messages_table)
            {
                if (row_of_error.test_id == bit_test_id && row_of_error.robot_type == (int)robot_type)
                {
                    error_messages.Add(row_of_error.error_bit_number, row_of_error.message);
                }
            }

            /*  This loop checks if each bit in error_number is set, and accordingly
		        adds the message to the return list
            */
            List<string> return_list = new List<string> { };

            for (int index = 0; index < max_of_errors; index++)
            {
                if ((error_number & temp_error_number) != 0)
                {
                    if (error_messages.ContainsKey(index))
                    {
                        return_list.Add(error_messages[index]);
                    }
                }
                temp_error_number <<= 1;
            }

            return return_list;
        }

        public static void Cancel_diagnostic_proccess()
        {
            try
            {
                // The cancel flag is set before the button press, so a running test sees it.
                Testing.Test_canceled = true;
                byte button_index;

                switch (Robot_info.Robot_type)
                {
                    case RobotType.RC_robot:
                        // RC - Press ‘Stop’ button will cancel bit, other tests etc
                        button_index = (byte)Get_index_of_enum_value("RobotButtonsIndex", "button_stop_cancel");
                        break;
                    case RobotType.RS_robot:
                        button_index = (byte)Get_index_of_enum_value("MenuButtonsIndex", "button_cancel");
                        break;
                    case RobotType.RX_robot:
                        // RX is pressing stop brifely, apears on the screen and disapears after few miliseconds.
                        button_index = (byte)Get_index_of_enum_value("RobotButtonsIndex", "button_stop");
                        break;
                    default:
                        // Robot types outside the three listed fall back to a fixed button index.
                        button_index = 50;
                        break;
                }
                Robot_fake_button_press(button_index);

                // RX should use automatic operation parameter to stop and return the “HOME” screen
                if (Robot_info.Robot_type == RobotType.RX_robot)
                {
                    Thread.Sleep(200);
                    Robot_api.Robot_automatic_operation(new List<byte> { 0 });
                }

            }
            catch (Exception ex)
            {
                Catch_exception(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
        #region Commands
        public static void Robot_factory_default(FactoryDefaultType factory_default_type, bool wait_for_ack = false, int max_waiting_time = 500, bool show_message_to_user = true)
        {
            switch (factory_default_type)
            {
                default:
                    // Every factory default type takes this one branch. The user message depends
                    // on the result the robot API returns.
                    bool success = Robot_api.Factory_default_performe(factory_default_type, wait_for_ack, max_waiting_time);
                    if (show_message_to_user)
                    {
                        String success_string;
                        if (success)
                            success_string = "factory default performe OK";
                        else
                            success_string = "factory default Fail";

                        Show_user_message("Factory Default", success_string);
                    }

                    break;
            }
        }

        public static bool Robot_reset(bool wait_for_wake_up, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // The return value is the reset acknowledgement. With wait_for_wake_up, the method
            // also waits 500 ms and sends a dummy command allowing 3000 ms, whose result is not
            // returned.
            bool result = Robot_api.Reset(wait_for_ack, max_waiting_time);
            if (wait_for_wake_up)
            {
                Thread.Sleep(SHORT_TIME_FOR_ROBOT_RESPONSE);
                Robot_dummy(3000);
            }

            return result;
        }

        public static bool Robot_dummy(int max_waiting_time = 500)
        {
            return Robot_api.Dummy(max_waiting_time);
        }

        public static void Robot_extra_function(ExtraFunctionType extra_function_type)
        {
            switch (extra_function_type)
            {
                case ExtraFunctionType.type_final_test_enable:
                    Robot_api.Final_test_enable();
                    break;
            }
        }

        public static RobotType Robot_get_configuration(bool wait_for_ack = false,
            int max_waiting_time = 500)
        {
            return Robot_api.Robot_get_configuration(wait_for_ack, max_waiting_time);
        }

        public static bool Robot_miscellaneous(string miscellaneous_type, List<byte> parameters,
            bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // The name becomes a MiscellaneousType index. Without wait_for_ack, the method returns
            // true whatever the send returned.
            bool result = Robot_api.Robot_send_miscellaneous(
                Get_index_of_enum_value("MiscellaneousType", miscellaneous_type),
                parameters,
                wait_for_ack, 
                max_waiting_time
                );

            if (wait_for_ack)
                return result;
            else
                return true;
        }

        public static void Robot_fake_button_press(byte button_index)
        {
            Robot_api.Robot_fake_button_press(button_index);
        }

        public static void Robot_mow_motors_enable(
            short time,
            byte left_pwm,
            byte right_pwm,
            byte left_direction,
            byte right_direction)
        {
            Robot_api.Mow_motors_enable(time, left_pwm, right_pwm, left_direction, right_direction);
        }

        public static void Robot_drive_motors_enable(
            byte left_direction,
            byte right_direction,
            byte left_pwm,
            byte right_pwm)
        {
            Robot_api.Drive_motors_enable(left_direction, right_direction, left_pwm, right_pwm);
        }

        public static void Robot_mainboard_replacement(string serial_number)
        {
            // STEP 0 - CHECK IF THERE IS UPDATE 
            SoftwareUpdatesEvent software_updates_event = Get_Software_Update_Event();
            // Step 0 outcomes: a failed check with a connected robot stops with its message, and
            // an available update stops with the update flag set. A failed check while
            // disconnected falls through, and step 1 below reports the missing connection.
            if (software_updates_event.Check_Fail && Robot_info.Is_connected)
            {
                Publish(new MainboardReplecementEvent(software_updates_event.Error_message, true, false));
            }
            else if (software_updates_event.Have_update)
            {
                Publish(new MainboardReplecementEvent("", false, true));
            }
            else
            {

                string result = string.Empty;


                // The mainboard serial string is read back below only to test communication before
                // anything is written.
                int eeprom_id_sn = Get_index_of_enum_value("EepromStringId", "API_EEPROM_STRING_ID_MAINBOARD_SERIAL_NUMBER");

                // STEP 1 - CHECK IF ROBOT CAN WORK OK
                if (!Robot_info.Is_connected)
                {
                    result = "Please Connect Robot before performe mainboard replacement";
                    Publish(new MainboardReplecementEvent(result, false, false));
                    return;
                }
                else if (!Get_robot_eeprom_strings(eeprom_id_sn, eeprom_id_sn))
                {
                    result = "eeprom get problem - Check communication with robot";
                    Publish(new MainboardReplecementEvent(result, false, false));
                    return;
                }

                // STEP 2 - ASK FOR APROVAL
                result = PriorityAPI.Update_priority_parameters(serial_number,
                (int)Robot_info.Robot_type, Robot_info.Mainboard_version,
                Robot_info.Mainboard_serial_number,
                PriorityAPI.PriorityUpadateParamsProcedure.Mainboard_replacement);

                // An empty reply, or one reporting an unsuccessful procedure, stops here.
                // Otherwise the reply is used further down as the software version number, so
                // uint.Parse throws unless it is plain digits.
                if (result == string.Empty || result.Contains("Replacement procedure was: Unsuccessful"))
                {
                    Publish(new MainboardReplecementEvent(result, false, false));
                    return;
                }

                // STEP 3 - SET NEW EEPROM PARAMETERS
                int eeprom_id_rsn = Get_index_of_enum_value("EepromStringId", "API_EEPROM_STRING_ID_ROBOT_SERIAL_NUMBER");
                if (!Robot_api.Robot_set_eeprom_string(eeprom_id_rsn, serial_number))
                {
                    result = "eeprom set problem - Check communication with robot";
                    Publish(new MainboardReplecementEvent(result, false, false));
                    return;
                }

                int param_id_sn = Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_SOFTWARE_VERSION");
                uint param_val_sn = uint.Parse(result);
                if (!Robot_api.Robot_set_eeprom_param(param_id_sn, param_val_sn))
                {
                    result = "eeprom set problem - Check communication with robot";
                    Publish(new MainboardReplecementEvent(result, false, false));
                    return;
                }
                if (Robot_info.Robot_type == RobotType.RX_robot)
                {
                    Api_params_returned.Reset();
                    Robot_api.Robot_get_telemetry();
                    if (!Api_params_returned.WaitOne(SHORT_TIME_FOR_ROBOT_RESPONSE))
                    {
                        result = "Check communication with robot";
                        Publish(new MainboardReplecementEvent(result, false, false));
                        return;
                    }
                    // The model number comes from slot 4 of the telemetry answer. Models not
                    // listed in the switch leave the model parameter unchanged.
                    long model_number = Response_info[Get_robot_api_message_id("telemetry")].api_parameters[4].parameter;
                    int param_id_sn_robot_model = Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_ROBOT_MODEL_ID");
                    switch (model_number)
                    {
                        case (long)RobotAPI.Robot3ModelNumber.RX100:
                        case (long)RobotAPI.Robot3ModelNumber.RX600:
                            Robot_api.Robot_set_eeprom_param(param_id_sn_robot_model, (uint)RobotAPI.Robot3PriorityModelNumber.RX100_RX600);
                            break;
                        case (long)RobotAPI.Robot3ModelNumber.KX1000:
                            Robot_api.Robot_set_eeprom_param(param_id_sn_robot_model, (uint)RobotAPI.Robot3PriorityModelNumber.KX1000);
                            break;
                        case (long)RobotAPI.Robot3ModelNumber.RX1000:
                            Robot_api.Robot_set_eeprom_param(param_id_sn_robot_model, (uint)RobotAPI.Robot3PriorityModelNumber.RX1000);
                            break;
                    }
                }

                // STEP 4 - FACTORY DEFAULT MAINBOARD
                Robot_factory_default(FactoryDefaultType.type_mainboard, true, 100, false);
                // 3 sec delay that factory default mainboard will finish businesss
                Thread.Sleep(3000);
                // STEP 5- RESET ROBOT
                Robot_reset(true);
                
                // Each of the three waits below sends a Bluetooth-related miscellaneous command,
                // then polls for a BLE connection up to 20 times. Each poll sleeps 250 ms and
                // waits up to 250 ms, so one pass can take about 10 s. A pass ends early when BLE
                // connects; otherwise the do-while repeats until the UART link answers. RX robots
                // leave after one pass.
                int delay_time = 250;
                int max_retries = 20;
                bool ble_connected = false;
                do
                {
                    Thread.Sleep(delay_time);
                    Robot_miscellaneous("bluetooth_mainboard_serial_number", new List<byte> { });
                    for (int i = 0; i < max_retries; i++)
                    {
                        Thread.Sleep(delay_time);
                        if (Robot_api.Wait_for_ble_connection(delay_time))
                        {
                            ble_connected = true;
                            break;
                        }
                    }
                    if (ble_connected)
                        break;

                    Thread.Sleep(delay_time);
                }
                while (!Robot_api.Wait_for_uart_connection(delay_time) && !(Robot_info.Robot_type == RobotType.RX_robot));

                Thread.Sleep(delay_time);
                ble_connected = false;
                do
                {
                    Thread.Sleep(delay_time);
                    Robot_miscellaneous("bluetooth_device_name", new List<byte> { });
                    for (int i = 0; i < max_retries; i++)
                    {
                        Thread.Sleep(delay_time);
                        if (Robot_api.Wait_for_ble_connection(delay_time))
                        {
                            ble_connected = true;
                            break;
                        }
                    }
                    if (ble_connected)
                        break;

                    Thread.Sleep(delay_time);
                } while (!Robot_api.Wait_for_uart_connection(delay_time) && !(Robot_info.Robot_type == RobotType.RX_robot));

                Thread.Sleep(delay_time);
                ble_connected = false;
                do
                {
                    Thread.Sleep(delay_time);
                    Robot_miscellaneous("bluetooth_device_name", new List<byte> { });
                    for (int i = 0; i < max_retries; i++)
                    {
                        Thread.Sleep(delay_time);
                        if (Robot_api.Wait_for_ble_connection(delay_time))
                        {
                            ble_connected = true;
                            break;
                        }
                    }
                    if (ble_connected)
                        break;

                    Thread.Sleep(delay_time);
                } while (!Robot_api.Wait_for_uart_connection(delay_time) && !(Robot_info.Robot_type == RobotType.RX_robot));


                if (!(Robot_info.Robot_type == RobotType.RX_robot))
                {
                    result = " was updated and factory default mainboard was done." + Environment.NewLine +
                             "Replacement procedure was: Successful." + Environment.NewLine +
                             "Follow robot instructions to perform necessary calibrations.";

                }
                else
                {
                    result = " was updated and factory default mainboard was done." + Environment.NewLine +
                             "Replacement procedure was: Successful.";
                    Thread.Sleep(SHORT_TIME_FOR_ROBOT_RESPONSE);
                    Robot_reset(true, true, 1000);
                }


                // The version number taken from the priority reply is formatted and placed in
                // front of the result text.
                result = "Software model: " + GlobalFunctions.Convert_robot_software_version_to_string(param_val_sn) + result;
                Publish(new MainboardReplecementEvent(result, false, false));
            }
        }

        /// <summary>
        /// async void, so the caller returns at the download await. Without a path, the image named
        /// in Robot_info.Software_update_version_path is used, downloaded over HTTP into the local
        /// Software Versions folder unless it is already there. Burning itself is synchronous and
        /// blocks this method. Afterwards, periodic communication resumes and EEPROM strings 0 to 3
        /// are read again, whether or not burning ran.
        /// </summary>
        public static async void Robot_burnning(RobotType robot_type, string baud_rate, string path = null, string com_port = null)
        {
            // if path is null and mean it doesnt come from auto burning process
            // so we gona get the path from the full_update
            if (path == null)
            {
                string software_version_file_name = Path.GetFileName(Robot_info.Software_update_version_path);
                software_version_local_full_path = @"C:\RenbeLio\Robotools\Project\Files\Software Versions\" + software_version_file_name;

                if (!File.Exists(software_version_local_full_path))
                {
                    long server_software_version_size = 0;
                    try
                    {
                        await File_download_http(Robot_info.Software_update_version_path, software_version_local_full_path);
                        server_software_version_size = new System.IO.FileInfo(software_version_local_full_path).Length;
                    }
                    catch (Exception ex) { Catch_exception(ex); }
                    // An exception during download leaves the size at 0, so a failed download and
                    // an empty file are reported the same way.
                    if (server_software_version_size == 0)
                    {
                        // keep no empty file: a later call would take it as downloaded and burn it
                        if (File.Exists(software_version_local_full_path))
                            File.Delete(software_version_local_full_path);
                        Publish(new UpdateProgressBarEvent(ProccesState.file_download, 0, "Can't Find the file in the server, Please check your FTP connection."));
                    }
                    else
                        Publish(new UpdateProgressBarEvent(ProccesState.file_download, 0, "Download Burning File"));
                }
                // path is set even after a failed download; the File.Exists check below then
                // reports the missing file.
                path = software_version_local_full_path;
            }
            if (File.Exists(path))
                Burn_new_software_verion(robot_type, baud_rate, path,com_port);
            else
                Publish(new BurningResponseEvent(false, "Can't Find the file " + path));
            Robot_enable_periodic_communication(true);
            Get_robot_eeprom_strings(0, 3);
        }

        public static async void Wait_for_robot_response()
        {
            // Polls with a 500 ms dummy command and 10 ms gaps until the robot answers, with no
            // upper limit. Being async void, it gives the caller only the RobotResponseEvent.
            while (!Robot_dummy(SHORT_TIME_FOR_ROBOT_RESPONSE))
            {
                await Task.Delay(10);
            }
            Manager.Publish(new RobotResponseEvent());
        }
        #endregion

        public static List<SoftwareVerions> Get_software_version_table()
        {
            // Never returns null: an empty list stands in for a table that is not yet loaded.
            if (GlobalVariables.Software_version_table != null)
                return GlobalVariables.Software_version_table;
            return new List<SoftwareVerions>();
        }

        public static void Erase_operation_log_data()
        {
            // After erasing, both logs are read again and published, so the UI shows the cleared
            // table. The battery erase below publishes the same pair.
            Robot_api.Erase_operation_log();
            Publish(new OperationLogResponseEvent(Robot_api.Get_operation_events_log_table(), Robot_api.Get_battery_run_time_log_table()));
        }
        public static void Erase_battery_run_time_log_data()
        {
            Robot_api.Erase_battery_run_time_log();
            Publish(new OperationLogResponseEvent(Robot_api.Get_operation_events_log_table(), Robot_api.Get_battery_run_time_log_table()));

        }

        public static void Get_lawn_options_data()
        {
            // The lawn options table and both info variants go out together in one event.
            Publish(new LawnOptionsResponseEvent(
                Robot_api.Get_lawn_options_table(),
                Robot_api.Get_lawn_options_info(),
                Robot_api.Get_lawn_options_alternative_info()));
        }

        public static void Get_operation_log_data()
        {
            Publish(new OperationLogResponseEvent(Robot_api.Get_operation_events_log_table(), Robot_api.Get_battery_run_time_log_table()));
        }

        public static bool Send_lawn_options_data(LawnOptionsInfo lawn_options_info)
        {
            // The overloads pick the robot API call by info type; the bool is that call's result.
            return Robot_api.Send_lawn_options_info(lawn_options_info);
        }
        public static bool Send_lawn_options_data(LawnOptionsAlternativeInfo lawn_options_alt_info)
        {
            return Robot_api.Send_lawn_options_info(lawn_options_alt_info);
        }
    }
}
