using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Tables loaded from the sql server, robot settings and the shared types of the server
/// </summary>
public static class GlobalVariables
{
    #region Tables
    public static List<BitTestInputParam> Bit_input_params_table = new List<BitTestInputParam>();
    public static List<BitTestOutputParam> Bit_output_params_table = new List<BitTestOutputParam>();
    public static List<BitTestErrorMessage> Bit_test_error_messages_table = new List<BitTestErrorMessage>();
    public static List<TestType> Tests_type_table = new List<TestType>();
    public static List<SoftwareVerions> Software_version_table = new List<SoftwareVerions>();
    public static List<RobotModel> Robot_models_table = new List<RobotModel>();
    public static List<DebugInfoType> Debug_info_Table = new List<DebugInfoType>();
    #endregion

    #region Robot settings
    public static List<EepromParamValueType> Eeprom_param_values = new List<EepromParamValueType>();
    public static int Number_of_eeproms_in_robot;
    public static bool Received_all_robot_settings;
    public static List<string> Bit_errors_messages = new List<string>();
    public static List<int> Bit_test_errors_bit = new List<int>();
    public static Dictionary<string, int> Telemetry_data_dictionary = new Dictionary<string, int>();
    public static Dictionary<string, int> Eeprom_string_dictionary = new Dictionary<string, int>();
    public static Dictionary<string, int> Analog_data_dictionary = new Dictionary<string, int>();
    #endregion

    #region Enums
    /// <summary> Values are the product family ids of the sql server </summary>
    public enum RobotType { None = 0, RS_robot = 1, RC_robot = 2, RX_robot = 3 }

    public enum ConnectionType { Serial_port, Http_client, Ble }

    public enum DeviceType { Robot }

    public enum SearchRobotComPortMode { all_ports, singel_port }

    public enum FactoryDefaultType { type_mainboard }

    public enum ExtraFunctionType { type_final_test_enable }

    /// <summary> Texts of a test command's two buttons; the Ok button passes the command, the other one fails it </summary>
    public enum DialogsUserButton { None, Ok, Cancel, Yes, No, Retry }

    public enum ProccesState { file_download, burn }

    public enum DealerDetails { logo_path }

    /// <summary> What a test command does (Command Function Id of the test commands table) </summary>
    public enum TestFunctions
    {
        /// <summary> Show User_message and Image_path and wait for the user's button (none when both button texts are None) </summary>
        user_message = 0,
        /// <summary> Send Api_message_id (bit: Api_test_type, Api_test_id), Parameters_to_change "index:value,...";
        /// when Wait_for_result wait Delay ms (0: 500) for the reply, again Max_communication_retry times, and analyze its results </summary>
        api_message = 1,
        /// <summary> Wait Delay ms </summary>
        delay = 2,
        /// <summary> Run test Internal_test_id from its command Internal_command_id (0: from its first command) </summary>
        internal_test = 3
    }

    /// <summary> How a test result is checked (Analize Function of the test results table) </summary>
    public enum ResultAnalizeFunction
    {
        /// <summary> The value at Result_index is within the expected range </summary>
        value_in_range = 0,
        /// <summary> The average of the samples is within the expected range </summary>
        average_in_range = 1,
        /// <summary> The number of samples within the expected range is within Required_value_min..Required_value_max </summary>
        samples_in_range = 2,
        /// <summary> The last bit reported no errors </summary>
        no_bit_errors = 3
    }
    #endregion

    #region Robot types
    public class ApiParameterType
    {
        public long parameter;
        public string parameter_string;
    }

    public class ResponseInfoType
    {
        public ApiParameterType[] api_parameters;

        /// <summary> The parameters up to the last one received </summary>
        public override string ToString()
        {
            int count = System.Array.FindLastIndex(api_parameters, item => item.parameter != 0 || item.parameter_string != null) + 1;
            return "(" + string.Join(" ", api_parameters.Take(count).Select(item => item.parameter_string ?? item.parameter.ToString())) + ")";
        }
    }

    public class EepromParamValueType
    {
        public int Parameter_id;
        public int Parameter_value;
        public int Parameter_default_value;
    }

    public class RobotConfigurationInfo
    {
        public bool Is_connected;
        public RobotType Robot_type;
        public int Robot_configuration;
        public int Mainboard_version;
        public string Mainboard_version_name;
        public string Mainboard_serial_number;
        public string Robot_serial_number;
        public int Software_release_id;
        public int Software_test_id;
        public int Api_version;
        public string Software_update_version_path;
    }
    #endregion

    #region Table rows
    public class SoftwareVerions
    {
        public int Robot_type;
        public int Configuration;
        public List<int> Mainboard_versions = new List<int>();
        public string Software_version_path;
        public int software_version_release_id;
        public int software_version_test_id;
        public List<string> esb = new List<string>();
        public string comments;
    }

    public class BitTestInputParam
    {
        public int robot_type;
        public int test_id;
        public string test_name;
        public int software_release_id;
        public int software_test_id;
        public int mainboard_id;
        public int api_version_id;
        public List<InputParam> input_params = new List<InputParam>();

        public class InputParam
        {
            public string param_name;
            public int param_value;

            public InputParam(string param_name, int param_value)
            {
                this.param_name = param_name;
                this.param_value = param_value;
            }
        }
    }

    public class BitTestOutputParam
    {
        public int robot_type;
        public int test_id;
        public string test_name;
        public List<string> output_param_names = new List<string>();
    }

    public class BitTestErrorMessage
    {
        public int robot_type;
        public int test_id;
        public int error_bit_number;
        public string message;
    }

    public class TestType
    {
        public int Test_id;
        public string Test_name;
        public int Robot_type;
        public List<int> Robot_configuration = new List<int>();
        public int Software_release_id;
        public int Software_test_id;
        public int Mainboard_id;
        public int Api_version_id;
        public string Button_text;
        public string Button_image_path;
        public bool Show_in_tests;
        public bool Show_in_calibrations;
        public bool Show_in_bit_test;
        public bool Show_in_bit_calibration;
        public string Test_image_path;
        public string Test_message;
        public List<TestCommandType> Test_commands = new List<TestCommandType>();
    }

    public class TestCommandType
    {
        public int Test_id;
        public int Command_id;
        public TestFunctions Command_function;
        public string Command_name;
        public int Api_message_id;
        public int Api_test_id;
        public byte Api_test_type;
        public bool Wait_for_result;
        public string Parameters_to_change;
        public string User_message;
        public string Image_path;
        public int Pass_next_command;
        public string Fail_next_command;
        public string Pass_user_message;
        public string Pass_Image_Path;
        public string Fail_user_message;
        public string Fail_Image_Path;
        public DialogsUserButton Ok_button_text;
        public DialogsUserButton Cancel_button_text;
        public int Internal_command_id;
        public int Internal_test_id;
        public int Max_communication_retry;
        public int Delay;
        public bool Is_cancel_button_stop_test;
        public List<TestResultType> Test_Results = new List<TestResultType>();
    }

    public class TestResultType
    {
        public int Test_id;
        public int Command_id;
        public string Result_name;
        public int Result_index;
        public double Min_expected_value;
        public double Max_expected_value;
        public ResultAnalizeFunction Analize_function;
        public int Sampling_time;
        public int Sampling_number;
        public int Sampling_delay;
        public int Sampling_timeout;
        public int Required_value_min;
        public int Required_value_max;
    }

    public class RobotModel
    {
        public int robot_type;
        public int model_id;
        public string model_name;
        public string product_line_name;
    }

    public class DebugInfoType
    {
        public RobotType Robot_type;
        public int Debug_id;
        public string Row_prefix;
        public int Debug_row_number;
        public int Debug_row_param_count;
        public string Debug_string;
        public string Debug_gruop_name;
        public int Debug_row_count;
        public List<DebugParametersType> Debug_data = new List<DebugParametersType>();

        public class DebugParametersType
        {
            public string Name;
            public bool Show_param;
        }
    }
    #endregion

    #region Settings
    public class ServerSettingsInfo
    {
        public string update_version_baud_rate;
        public List<string> Last_used_com_ports = new List<string>();
        public bool distance_format_feet;
        public bool time_format_twelve_hours;
        public string Dealer_logo_image_path;
    }

    public class DealerInfoType
    {
        public string Dealer_logo_image_path;
    }
    #endregion
}
