using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Server.API
{
    public partial class RcAPI : RobotAPI
    {
        /// <summary>
        /// Overrides function from the RobotAPI base class, it analyzes incoming bit message from the robot
        /// </summary>
        public override void Analyze_incoming_bit_message(byte[] incoming_packet)
        {
            // Slot 0 holds the word at byte offset 6; below configuration Robot_Configuration_Arm,
            // this single value is reported as the error code.
            Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[0].parameter = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 6);

            if (Manager.Robot_info.Robot_configuration >= Server.Robot.ConfigurationType.Robot_Configuration_Arm)
            {
                int num_output_sets = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 8);
                int num_bit_params = Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters.Length;
                // The loop is bounded three ways: by the output set count read from the packet, by the
                // parameter slots available, and by the packet length. The count is taken
                // inclusively (i <= num_output_sets), so one more word than that count is read
                // whenever the other two bounds allow it.
                for (int i = 0; i <= num_output_sets && i + 1 < num_bit_params && 8 + (i * 2) + 1 < incoming_packet.Length; i++)
                {
                    Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[i + 1].parameter =
                        GlobalFunctions.Convert_ushort_to_short(GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 8 + (i * 2)));
                }

                long num_out = Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[1].parameter;
                long num_in = Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[2].parameter;
                // Two 16-bit words are joined into one code, word 3 high and word 4 low, masked
                // first so a sign-extended negative short cannot spill into the upper bits.
                long error_codes = (Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[3].parameter & 0xFFFF) << 16 | Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[4].parameter & 0xFFFF;
                long warning_codes = (Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[5].parameter & 0xFFFF) << 16 | Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[6].parameter & 0xFFFF;

                List<string> names = new List<string> { };
                List<string> results = new List<string> { };
                names.Add("Number of output parameters");
                names.Add("Number of input parameters");
                names.Add("Test Errors");
                names.Add("Test Warnings");
                results.Add(num_out.ToString());
                results.Add(num_in.ToString());
                results.Add(String.Format("0X{0:X}", error_codes));
                results.Add(String.Format("0X{0:X}", warning_codes));

                foreach (var test_param in GlobalVariables.Bit_input_params_table)
                {
                    if (test_param.test_id == Bit_test_id && test_param.robot_type == (int)Manager.Robot_info.Robot_type)
                    {
                        // Names are taken from index i + 1 because entry 0 of input_params is not
                        // paired with a value here.
                        for (int i = 0; i < num_in && i + 1 < test_param.input_params.Count() && i + 7 < num_bit_params; i++)
                        {
                            names.Add(test_param.input_params[i + 1].param_name);
                            results.Add(Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[i + 7].parameter.ToString());
                        }
                    }
                }

                foreach (var test_param in GlobalVariables.Bit_output_params_table)
                {
                    if (test_param.test_id == Bit_test_id && test_param.robot_type == (int)Manager.Robot_info.Robot_type)
                    {
                        for (int i = 0; i < test_param.output_param_names.Count; i++)
                        {
                            // Output values sit directly after the input values. Slots 1 to 6 hold
                            // the counts and code words, so outputs start at slot num_in + 7; for
                            // example, with num_in = 3 the first output is slot 10.
                            long param_index = i + num_in + 7;
                            // A negative input count from the packet would give a negative index,
                            // and those slots are skipped rather than read.
                            if (param_index < 0)
                            {
                                continue;
                            }
                            if (param_index >= num_bit_params)
                            {
                                break;
                            }
                            names.Add(test_param.output_param_names[i]);
                            results.Add(Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[param_index].parameter.ToString());
                        }
                    }
                }

                Manager.Test_result_handler(Bit_test_id, names, results, error_codes, warning_codes, true);
            }
            else
            {
                Manager.Test_result_handler(Bit_test_id, null, null, Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters[0].parameter, 0, false);
            }
        }

        /// <summary>
        /// Overrides function from the RobotAPI base class, it analyzes incoming eeprom string get message from the robot
        /// </summary>
        public override void Analyze_incoming_eeprom_string_get_message(byte[] incoming_packet)
        {
            base.Analyze_incoming_eeprom_string_get_message(incoming_packet);
            // The slots used here are fixed positions in the eeprom_string_get entry, which the base
            // call fills first, so the base call must run before these reads.
            Manager.Robot_info.Robot_serial_number = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[1].parameter_string;
            Manager.Robot_info.Mainboard_serial_number = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[2].parameter_string;
            Manager.Robot_info.Mainboard_version_name = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[0].parameter_string;
            Manager.last_mainboard_serial = Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[2].parameter_string;
        }
    }
}
