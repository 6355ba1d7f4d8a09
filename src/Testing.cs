using static GlobalVariables;
using Server.API;
using Server.Device_Types;
using Server.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Server
{
    /// <summary>
    /// Runs the diagnostic tests of the tests table and handles the bit results
    /// </summary>
    public static class Testing
    {
        /// <summary> Pass_next_command or Fail_next_command that ends the test (so does an id the test does not hold) </summary>
        public const int END_OF_TEST = 0;
        const int WAIT_STEP = 20;

        public static bool Test_canceled;

        static RobotAPI device_under_test;
        static TestCommandType current_command;
        static DialogsUserButton user_response;
        static readonly ManualResetEventSlim user_response_received = new ManualResetEventSlim();
        static readonly ManualResetEventSlim bit_result_received = new ManualResetEventSlim();
        static long last_bit_errors;
        static List<long> last_bit_outputs = new List<long>();
        static List<string> result_names, result_values, failed_results;

        public static void Set_Device_under_test(DeviceTypeAPI device, DeviceType device_type)
        {
            if (device_type == DeviceType.Robot)
                device_under_test = device as RobotAPI;
        }

        /// <summary>
        /// Run the test's commands from its first one, each followed by its pass or fail next command, then publish the end result
        /// </summary>
        public static Task Start_test(int test_id)
        {
            Test_canceled = false;
            result_names = new List<string>();
            result_values = new List<string>();
            failed_results = new List<string>();
            return Task.Run(() =>
            {
                bool passed = false;
                try
                {
                    passed = Run_test(test_id, END_OF_TEST);
                }
                catch (Exception ex)
                {
                    Manager.Catch_exception(ex, nameof(Start_test));
                }
                current_command = null;
                Manager.Publish(new TestResultEvent(test_id, passed, Test_canceled, result_names, result_values, failed_results));
            });
        }

        /// <summary>
        /// The user pressed a button; the cancel button of a command that stops the test cancels it
        /// </summary>
        public static void User_response_ready(DialogsUserButton user_selected_button)
        {
            user_response = user_selected_button;
            if (current_command != null && current_command.Is_cancel_button_stop_test && user_selected_button == current_command.Cancel_button_text)
                Test_canceled = true;
            user_response_received.Set();
        }

        /// <summary>
        /// The bit started by Start_bit_test ended: publish its values, errors, warnings and the messages of its error bits
        /// </summary>
        public static void Bit_result_handler(int bit_test_id, List<string> output_names, List<string> output_values, long bit_errors, long bit_warnings)
        {
            Bit_test_errors_bit = Enumerable.Range(0, 32).Where(bit => (bit_errors >> bit & 1) != 0).ToList();
            Bit_errors_messages = Manager.Get_bit_error_messages(bit_test_id, Manager.Robot_info.Robot_type, bit_errors);
            Manager.Publish(new BitResultEvent(bit_test_id, output_names ?? new List<string>(), output_values ?? new List<string>(), bit_errors, bit_warnings, Bit_errors_messages));
        }

        /// <summary>
        /// The bit of a test command ended: keep its errors and its output values for the analysis
        /// </summary>
        public static void Diagnostic_bit_result_handler(long bit_errors, long bit_warnings, bool smart_test)
        {
            ApiParameterType[] api_parameters = Manager.Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters;
            int inputs_count = smart_test ? (int)Math.Max(0, api_parameters[2].parameter) : 0;
            int outputs_count = smart_test ? (int)api_parameters[1].parameter - 5 - inputs_count : 0;
            last_bit_outputs = api_parameters.Skip(7 + inputs_count).Take(outputs_count).Select(item => item.parameter).ToList();
            last_bit_errors = bit_errors;
            bit_result_received.Set();
        }

        /// <summary>
        /// Run a test's commands from first_command_id (END_OF_TEST: from its first command) to the end marker
        /// </summary>
        /// <returns>true if no command failed and the test was not canceled</returns>
        static bool Run_test(int test_id, int first_command_id)
        {
            TestType test = Tests_type_table.Find(item => item.Test_id == test_id);
            if (test == null || test.Test_commands.Count == 0)
                return false;

            bool passed = true;
            TestCommandType command = first_command_id == END_OF_TEST ? test.Test_commands.OrderBy(item => item.Command_id).First() : test.Test_commands.Find(item => item.Command_id == first_command_id);
            while (command != null && !Test_canceled)
            {
                bool command_passed = Run_command(test, command);
                if (Test_canceled)
                    break;
                passed &= command_passed;

                string message = command_passed ? command.Pass_user_message : command.Fail_user_message;
                if (!string.IsNullOrEmpty(message))
                    Manager.Show_user_message(test.Test_name, message, command_passed ? command.Pass_Image_Path : command.Fail_Image_Path);

                int next_command_id = command_passed ? command.Pass_next_command : int.TryParse(command.Fail_next_command, out int fail_next_command) ? fail_next_command : END_OF_TEST;
                command = next_command_id == END_OF_TEST ? null : test.Test_commands.Find(item => item.Command_id == next_command_id);
            }
            return passed && !Test_canceled;
        }

        /// <returns>true if the command passed</returns>
        static bool Run_command(TestType test, TestCommandType command)
        {
            current_command = command;
            user_response_received.Reset();
            Manager.Publish(new TestStepEvent(test.Test_id, command.Command_id, command.Command_name, command.Command_function, command.Ok_button_text, command.Cancel_button_text));
            if (!string.IsNullOrEmpty(command.User_message))
                Manager.Show_user_message(test.Test_name, command.User_message, command.Image_path);

            switch (command.Command_function)
            {
                case TestFunctions.user_message:
                    if (command.Ok_button_text == DialogsUserButton.None && command.Cancel_button_text == DialogsUserButton.None)
                        return true;
                    return Wait(() => user_response_received.IsSet, Timeout.Infinite) && user_response == command.Ok_button_text;
                case TestFunctions.api_message:
                    if (!command.Wait_for_result)
                        return Send(command, false, 0);
                    if (!Read_robot(command))
                    {
                        Add_result(command.Command_name, "No response", false);
                        return false;
                    }
                    // Every result is analyzed, also after one failed
                    return command.Test_Results.Aggregate(true, (passed, result) => Analize_result(command, result) & passed);
                case TestFunctions.delay:
                    Wait(() => false, command.Delay);
                    return true;
                case TestFunctions.internal_test:
                    return Run_test(command.Internal_test_id, command.Internal_command_id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Send the command's api message and wait for its reply, again up to Max_communication_retry times
        /// </summary>
        static bool Read_robot(TestCommandType command)
        {
            int reply_time = command.Delay > 0 ? command.Delay : Manager.SHORT_TIME_FOR_ROBOT_RESPONSE;
            for (int attempt = 0; attempt <= command.Max_communication_retry && !Test_canceled; attempt++)
            {
                if (Send(command, true, reply_time))
                    return true;
            }
            return false;
        }

        /// <returns>false if it could not be sent, or no reply came in time when waiting for it</returns>
        static bool Send(TestCommandType command, bool wait_for_result, int reply_time)
        {
            Dictionary<int, string> parameters = GlobalFunctions.Convert_db_string_format_to_List(command.Parameters_to_change ?? string.Empty)
                .Select(item => item.Split(':')).ToDictionary(item => int.Parse(item[0]), item => item[1].Trim());
            if (command.Api_message_id == Manager.Get_robot_api_message_id("bit"))
            {
                bit_result_received.Reset();
                last_bit_errors = 0;
                last_bit_outputs = new List<long>();
                device_under_test.Robot_start_bit(command.Api_test_type, command.Api_test_id, parameters);
                return !wait_for_result || Wait(() => bit_result_received.IsSet, reply_time);
            }
            List<int> values = parameters.OrderBy(item => item.Key).Select(item => int.Parse(item.Value)).ToList();
            return device_under_test.Robot_send_api_message(command.Api_message_id, values, wait_for_result, reply_time);
        }

        /// <returns>true if the result passed</returns>
        static bool Analize_result(TestCommandType command, TestResultType result)
        {
            double value = double.NaN;
            bool passed = false;
            List<double> samples;
            switch (result.Analize_function)
            {
                case ResultAnalizeFunction.value_in_range:
                    passed = Get_result_value(command, result, out value) && In_range(value, result);
                    break;
                case ResultAnalizeFunction.average_in_range:
                    samples = Take_samples(command, result);
                    value = samples.DefaultIfEmpty(double.NaN).Average();
                    passed = samples.Count > 0 && In_range(value, result);
                    break;
                case ResultAnalizeFunction.samples_in_range:
                    value = Take_samples(command, result).Count(sample => In_range(sample, result));
                    passed = value >= result.Required_value_min && value <= result.Required_value_max;
                    break;
                case ResultAnalizeFunction.no_bit_errors:
                    value = last_bit_errors;
                    passed = last_bit_errors == 0;
                    break;
            }
            Add_result(result.Result_name, value.ToString(), passed);
            return passed;
        }

        /// <summary>
        /// The value at Result_index: of the bit's output values for a bit, else of the reply's parameters
        /// </summary>
        static bool Get_result_value(TestCommandType command, TestResultType result, out double value)
        {
            value = double.NaN;
            if (command.Api_message_id == Manager.Get_robot_api_message_id("bit"))
            {
                if (result.Result_index < 0 || result.Result_index >= last_bit_outputs.Count)
                    return false;
                value = last_bit_outputs[result.Result_index];
                return true;
            }
            ApiParameterType[] api_parameters = Manager.Response_info[command.Api_message_id].api_parameters;
            if (result.Result_index < 0 || result.Result_index >= api_parameters.Length)
                return false;
            value = api_parameters[result.Result_index].parameter;
            return true;
        }

        /// <summary>
        /// Read the command's value Sampling_number times (or for Sampling_time ms when 0), Sampling_delay ms apart, for Sampling_timeout ms at most (0: no limit)
        /// </summary>
        static List<double> Take_samples(TestCommandType command, TestResultType result)
        {
            List<double> samples = new List<double>();
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!Test_canceled && (result.Sampling_number > 0 ? samples.Count < result.Sampling_number : stopwatch.ElapsedMilliseconds < result.Sampling_time)
                && (result.Sampling_timeout <= 0 || stopwatch.ElapsedMilliseconds < result.Sampling_timeout))
            {
                if (!Read_robot(command) || !Get_result_value(command, result, out double value))
                    break;
                samples.Add(value);
                Wait(() => false, result.Sampling_delay);
            }
            return samples;
        }

        static bool In_range(double value, TestResultType result)
        {
            return value >= result.Min_expected_value && value <= result.Max_expected_value;
        }

        static void Add_result(string name, string value, bool passed)
        {
            result_names.Add(name);
            result_values.Add(value);
            if (!passed)
                failed_results.Add(name);
        }

        /// <summary>
        /// Wait until done, for time ms at most (Timeout.Infinite: no limit)
        /// </summary>
        /// <returns>false if the time ran out or the test was canceled first</returns>
        static bool Wait(Func<bool> done, int time)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!done())
            {
                if (Test_canceled || (time != Timeout.Infinite && stopwatch.ElapsedMilliseconds >= time))
                    return false;
                Thread.Sleep(WAIT_STEP);
            }
            return true;
        }
    }
}
