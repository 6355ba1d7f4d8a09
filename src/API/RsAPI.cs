namespace Server.API {
    using System.Collections.Generic;
    using System.Linq;

    /// <seealso cref="Server.API.RobotAPI" />
    public partial class RsAPI : RobotAPI {
        /// <summary>
        /// Analyzes the incoming bit message.
        /// </summary>
        /// <param name="incoming_packet">The incoming packet.</param>
        public override void Analyze_incoming_bit_message(byte[] incoming_packet) {
            // Slot 0 holds the raw word at offset 6. Below configuration Robot_Configuration_Arm that
            // word alone is passed on as the result.
            Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[0].parameter = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 6);

            // Only configuration Robot_Configuration_Arm and above send counts, flags and named values
            // after the status word.
            if (Manager.Robot_info.Robot_configuration >= Server.Robot.ConfigurationType.Robot_Configuration_Arm) {
                // Get number of output sets
                var num_output_sets =
                    GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 8);

                var bit_parameter_count = Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters.Count();

                // Read the test parameters, limited to the data present in the packet
                for (var i = 0; i <= num_output_sets && 9 + (i * 2) < incoming_packet.Length && i + 1 < bit_parameter_count; i++) {
                    Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[i + 1].parameter = GlobalFunctions.Convert_ushort_to_short(GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 8 + (i * 2)));
                }

                var num_output_params = Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[1].parameter;
                var num_input_params = Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[2].parameter;

                // Get Errors and Warnings
                var test_errors = (Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[3].parameter & 0xFFFF) << 16 |
                          (Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[4].parameter & 0xFFFF);
                var test_warnings = (Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[5].parameter & 0xFFFF) << 16 |
                                  (Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[6].parameter & 0xFFFF);

                // The two lists stay parallel: each label added to display_parts needs a value
                // added at the same index in display_values.
                var display_parts = new List<string>();
                var display_values = new List<string>();

                // General values
                display_parts.Add("Number of output parameters");
                display_parts.Add("Number of input parameters");
                display_parts.Add("Test Errors");
                display_parts.Add("Test Warnings");
                display_values.Add(num_output_params.ToString());
                display_values.Add(num_input_params.ToString());
                display_values.Add($"0X{test_errors:X}");
                display_values.Add($"0X{test_warnings:X}");

                // Input parameters
                foreach (var param in GlobalVariables.Bit_input_params_table) {
                    if (param.test_id == Bit_test_id &&
                        param.robot_type == (int)Manager.Robot_info.Robot_type) {
                        // Names come from input_params[i + 1], so that list is offset by one from
                        // the value slots, which start at 7; inputs beyond the named ones are left out.
                        for (var i = 0; i < num_input_params && i + 1 < param.input_params.Count && 7 + i < bit_parameter_count; i++) {
                            display_parts.Add(param.input_params[i + 1].param_name);
                            display_values.Add(Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[7 + i].parameter.ToString());
                        }
                    }
                }

                // Output parameters
                foreach (var param in GlobalVariables.Bit_output_params_table) {
                    if (param.test_id == Bit_test_id &&
                        param.robot_type == (int)Manager.Robot_info.Robot_type) {

                        // Output values follow the inputs, so output i sits at slot 7 +
                        // num_input_params + i. For example, with 3 inputs the first output is
                        // slot 10. The >= 0 check guards against a negative input count, since the
                        // count is stored as a signed short.
                        for (var i = 0; i < param.output_param_names.Count && (i + num_input_params) + 7 >= 0 && (i + num_input_params) + 7 < bit_parameter_count; i++) {
                            display_parts.Add(param.output_param_names[i]);
                            display_values.Add(Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[(i + num_input_params) + 7].parameter.ToString());
                        }
                    }
                }

                Manager.Test_result_handler(Bit_test_id, display_parts, display_values, test_errors, test_warnings, true);

            } else {
                Manager.Test_result_handler(Bit_test_id, null, null, Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[0].parameter, 0, false);
            }
        }

        /// <summary>
        /// Analyzes the incoming eeprom string get message.
        /// </summary>
        /// <param name="incoming_packet">The incoming packet.</param>
        public override void Analyze_incoming_eeprom_string_get_message(byte[] incoming_packet) {
            base.Analyze_incoming_eeprom_string_get_message(incoming_packet);
            // The eeprom_string_get entry is read after the base class has parsed the packet, so the
            // base call must come first.
            Manager.Robot_info.Robot_serial_number = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[1].parameter_string;
            Manager.Robot_info.Mainboard_serial_number = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[2].parameter_string;
            Manager.Robot_info.Mainboard_version_name = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[0].parameter_string;
            Manager.last_mainboard_serial = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[2].parameter_string;
        }
    }
}
