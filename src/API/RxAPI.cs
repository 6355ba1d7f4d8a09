/*
 * Holds the Rx robot's message ids, eeprom ids and index values, built on the base robot API. It
 * also copies the strings from an eeprom string get reply into the shared robot info. The base
 * analysis of the reply runs first. The eeprom_string_get entry of Response_info is then read by
 * parameter position, and those positions follow EepromStringId.
 */
using static GlobalVariables;

namespace Server.API
{
    /// <summary>
    /// Messages, parameters and values of the Rx robot
    /// </summary>
    public partial class RxAPI : RobotAPI
    {
        public RxAPI(ConnectionType connection_type) : base(connection_type)
        {
        }

        public enum ApiMessageId
        {
            configuration = 0, dummy = 1, telemetry = 2, analog_data = 3, eeprom_param_get = 4, eeprom_param_set = 5,
            eeprom_params_get = 6, eeprom_default_params_get = 7, miscellaneous = 8, eeprom_string_get = 9, eeprom_string_set = 10,
            bit = 11, debug_misc_bitmap_set = 12, debug_misc_bitmap_get = 13, connector_keep_alive = 14, reset_sleep_counter = 15,
            date_time_set = 16, fake_button_press = 17, mow_motors = 18, drive_motors = 19, factory_default = 20, reset = 21,
            final_test_enable = 22, automatic_operation = 23,
            operation_log_get = 24, battery_run_time_log_get = 25, operation_log_erase = 26, battery_run_time_log_erase = 27,
            lawn_options_get = 28, lawn_options_info_get = 29, lawn_options_info_set = 30, lawn_options_alternative_info_get = 31,
            lawn_options_alternative_info_set = 32
        }

        /// <summary>
        /// Id 5 is the robot model id here, while the Rs list uses the same number for work hours,
        /// so the meaning of id 5 depends on the robot type.
        /// </summary>
        public enum EepromParameterId
        {
            API_EEPROM_PARAM_ID_SOFTWARE_VERSION = 0, API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP = 1, API_EEPROM_PARAM_ID_BLADE_HEIGHT = 2,
            API_EEPROM_PARAM_ID_MAX_SPEED = 3, API_EEPROM_PARAM_ID_RAIN_DELAY = 4, API_EEPROM_PARAM_ID_ROBOT_MODEL_ID = 5
        }

        public enum EepromStringId
        {
            API_EEPROM_STRING_ID_MAINBOARD_VERSION_NAME = 0, API_EEPROM_STRING_ID_ROBOT_SERIAL_NUMBER = 1,
            API_EEPROM_STRING_ID_MAINBOARD_SERIAL_NUMBER = 2, API_EEPROM_STRING_ID_ROBOT_NAME = 3
        }

        public enum MiscellaneousType { eeprom_param_id_number = 0, bluetooth_mainboard_serial_number = 1, bluetooth_device_name = 2 }

        /// <summary> Indexes of the miscellaneous reply </summary>
        public enum MiscellaneousEepromParameterId { eeprom_param_number = 0, eeprom_string_number = 1 }

        /// <summary>
        /// Only the stop button has a named index here, 2.
        /// </summary>
        public enum RobotButtonsIndex { button_stop = 2 }

        /// <summary> Values are the test ids of the bit tests table </summary>
        public enum BitNormalNumber { bit_drive_motors = 1, bit_mow_motor = 2 }

        /// <summary>
        /// Overrides function from the RobotAPI base class, it analyzes incoming eeprom string get message from the robot
        /// </summary>
        public override void Analyze_incoming_eeprom_string_get_message(byte[] incoming_packet)
        {
            // Kept first so the base handling of the reply finishes before its parameters are
            // copied into Robot_info.
            base.Analyze_incoming_eeprom_string_get_message(incoming_packet);
            // Positions follow EepromStringId: 1 is the robot serial, 2 the mainboard serial and 0
            // the version name. Position 3, the robot name, is not copied here.
            Manager.Robot_info.Robot_serial_number = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[1].parameter_string;
            Manager.Robot_info.Mainboard_serial_number = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[2].parameter_string;
            Manager.Robot_info.Mainboard_version_name = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[0].parameter_string;
            // The mainboard serial at position 2 is also kept in Manager.last_mainboard_serial,
            // alongside Robot_info.
            Manager.last_mainboard_serial = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[2].parameter_string;
        }
    }
}
