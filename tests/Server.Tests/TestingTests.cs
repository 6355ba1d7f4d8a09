/*
 * Runs diagnostic and BIT tests end to end against a robot process the fixture starts, driving
 * them through Manager and reading the published events. Run_test subscribes to Publisher while a
 * test runs, records the command id of each step, answers user-message steps through
 * User_response_ready and keeps the last TestResultEvent. Connect restarts a robot of the same
 * type if one is already connected. Some tests change shared state, such as the eeprom max speed
 * and the commands in Tests_type_table, so the constructor, which xUnit runs before each test,
 * reloads the sample tables.
 */
using static GlobalVariables;
using Server.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Manager")]
    public class TestingTests
    {
        readonly ManagerFixture fixture;

        public TestingTests(ManagerFixture fixture)
        {
            this.fixture = fixture;
            // The sample tables of the sql stand-in: other tests load their own
            Manager.Check_network_connection();
        }

        static long Telemetry(string name)
        {
            // Reads one telemetry value by name, through the index kept in
            // Telemetry_data_dictionary.
            return Manager.Get_robot_telemetry_by_index(Telemetry_data_dictionary[name], true);
        }

        /// <summary> Run the robot stand-in with these arguments, found anew so that Manager takes its configuration from the software versions table </summary>
        void Connect(string robot_type, string arguments = "")
        {
            // A robot of this type that is already connected is stopped first, and the change to
            // no robot is awaited for up to 20000 ms before it is connected again.
            if (Manager.Robot_info.Is_connected && Manager.Robot_info.Robot_type.ToString() == robot_type + "_robot")
            {
                fixture.Clear_events();
                fixture.Stop("robot");
                fixture.Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == RobotType.None, 20000);
            }
            fixture.Connect_robot(robot_type, arguments);
        }

        /// <summary> Run the test, answering each user message with the button given; the ids of the commands run and the end result </summary>
        static (List<int> steps, TestResultEvent result) Run_test(int test_id, Func<TestStepEvent, DialogsUserButton> answer)
        {
            List<int> steps = new List<int>();
            TestResultEvent result = null;
            // Called for each published event: steps are recorded, user messages are answered at
            // once, and any result event replaces the one kept so far.
            Action<BaseEventArgs> responder = published_event =>
            {
                if (published_event is TestStepEvent step)
                {
                    steps.Add(step.Command_id);
                    if (step.Command_function == TestFunctions.user_message)
                        Manager.User_response_ready(answer(step));
                }
                // `as` with `??` keeps the earlier value for events that are not results.
                result = published_event as TestResultEvent ?? result;
            };
            // The handler is attached before the start so no step is missed, and detached after
            // the task ends so later tests are not answered by it.
            Publisher.Instance.Event_published += responder;
            Assert.True(Manager.Start_test(test_id).Wait(30000));
            Publisher.Instance.Event_published -= responder;
            return (steps, result);
        }

        [Theory]
        [InlineData("RS", "", true)]
        [InlineData("RC", "", true)]
        [InlineData("RX", "--mainboard-version 32", true)]
        [InlineData("RS", "--mainboard-version 1 --configuration 2", false)]
        [InlineData("RC", "--mainboard-version 23 --configuration 2", false)]
        [InlineData("RX", "--configuration 1", false)]
        public void Bit_result_carries_what_the_robot_computed_from_its_inputs(string robot_type, string arguments, bool sends_counts)
        {
            Connect(robot_type, arguments);
            fixture.Clear_events();
            Manager.Get_bit_test_input_params(1);
            BitTestInputsEvent inputs = fixture.Wait_for<BitTestInputsEvent>();
            // Names and values are paired as name=value and joined, so both their order and their
            // values are checked.
            Assert.Equal("Test Duration=5 Left Motor Speed=50 Right Motor Speed=50", string.Join(" ", inputs.Param_names.Zip(inputs.Param_values, (name, value) => name + "=" + value)));

            // Left speed 120: over current and out of range (error bits 0 and 3), above the robot's max speed 90 (warning bit 0)
            Dictionary<int, string> param_to_change = new Dictionary<int, string> { { 1, "120" } };
            // The two Start_bit_test overloads select the BIT by its id, 1, or by its name.
            if (sends_counts)
                Manager.Start_bit_test(0, 1, param_to_change);
            else
                Manager.Start_bit_test(0, "Drive motors BIT", param_to_change);
            BitResultEvent result = fixture.Wait_for<BitResultEvent>();

            // Errors 9 is 0b1001, bits 0 and 3; only robots that send counts report the warning as
            // 1.
            Assert.Equal((9L, sends_counts ? 1L : 0L), (result.Errors, result.Warnings));
            Assert.Equal(new[] { "Left drive motor over current", "Drive wheel speed out of range" }, result.Error_messages);
            // Robots that send counts report the whole output list, the others an empty one; 0X9
            // and 0X1 are the error and warning bits written in hex.
            Assert.Equal(sends_counts ? "Number of output parameters=10 Number of input parameters=2 Test Errors=0X9 Test Warnings=0X1 Left Motor Speed=120 Right Motor Speed=50 Left Motor Current=1200 Right Motor Current=500 Wheel Speed=70" : "",
                string.Join(" ", result.Names.Zip(result.Values, (name, value) => name + "=" + value)));

            // The robot reports one input more than the table names: that input is left out, the outputs still follow
            fixture.Clear_events();
            // The bit message is sent directly, with one more input value than the table names;
            // only the two counts grow by one (11 and 3), while the named values stay as before.
            Manager.Robot_api.Robot_send_api_message(Manager.Get_robot_api_message_id("bit"), new List<int> { 0, 1, 5, 120, 50, 7 }, false, 0);
            result = fixture.Wait_for<BitResultEvent>();
            Assert.Equal(sends_counts ? "Number of output parameters=11 Number of input parameters=3 Test Errors=0X9 Test Warnings=0X1 Left Motor Speed=120 Right Motor Speed=50 Left Motor Current=1200 Right Motor Current=500 Wheel Speed=70" : "",
                string.Join(" ", result.Names.Zip(result.Values, (name, value) => name + "=" + value)));
        }

        [Theory]
        [InlineData(90, new[] { 1, 2, 3 }, "500 500 50")]
        [InlineData(30, new[] { 1, 2, 4 }, "500 500 30")]
        public void Test_runs_to_its_pass_end_or_to_its_fail_command(int max_speed, int[] steps, string values)
        {
            Connect("RS");
            // The eeprom id is looked up by its enum name, so the test does not depend on its
            // numeric value.
            short max_speed_id = (short)Manager.Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_MAX_SPEED");
            Manager.Set_robot_eeprom_param(max_speed_id, (uint)max_speed);

            var run = Run_test(100, step => step.Ok_button);
            // Max speed is set back to 90 right after the run, so later tests see the usual value.
            Manager.Set_robot_eeprom_param(max_speed_id, 90);

            // With 90 the run passes after command 3; with 30 command 2 goes on to fail command 4,
            // and the last value reads 30.
            Assert.Equal(steps, run.steps);
            Assert.Equal(values, string.Join(" ", run.result.Result_values));
            Assert.Equal(max_speed == 90, run.result.Passed);
        }

        [Fact]
        public void Cancel_stops_the_test_and_presses_the_robot_cancel_button()
        {
            Connect("RX");
            fixture.Clear_events();
            // Started without waiting, so the test can be canceled while command 3 runs, when the
            // robot reports automatic operation as 1.
            Task test = Manager.Start_test(300);
            fixture.Wait_for<TestStepEvent>(step => step.Command_id == 3);
            Assert.Equal(1, Telemetry("automatic_operation"));

            // Canceling must end the task within 5 seconds and mark the result canceled; the robot
            // then shows the stop button as the last one pressed and automatic operation back at
            // 0.
            Manager.Cancel_diagnostic_proccess();
            Assert.True(test.Wait(5000));
            Assert.True(fixture.Wait_for<TestResultEvent>().Canceled);
            Assert.Equal(((long)Manager.Get_index_of_enum_value("RobotButtonsIndex", "button_stop"), 0L), (Telemetry("last_button"), Telemetry("automatic_operation")));
        }

        [Theory]
        [InlineData("RC", 200, new[] { 1, 2 }, "Mow Motor Current Mow Motor Speed Mow Motor Errors")]
        [InlineData("RS", 400, new[] { 1, 2, 3, 2 }, "Left Motor Current Right Motor Current Wheel Speed Battery Voltage")]
        public void Every_command_and_analysis_kind_runs_to_the_pass_end(string robot_type, int test_id, int[] steps, string result_names)
        {
            Connect(robot_type);
            var run = Run_test(test_id, step => step.Ok_button);

            // Steps are recorded each time a command runs, so a repeated command appears again, as
            // 2 does in the RS case.
            Assert.Equal(steps, run.steps);
            Assert.Equal(result_names, string.Join(" ", run.result.Result_names));
            // The names of the failed results are the assert message, shown only on failure.
            Assert.True(run.result.Passed, string.Join(" ", run.result.Failed_results));
        }

        [Fact]
        public void Unanswered_bit_and_cancel_button_end_the_test()
        {
            Connect("RS");
            // This is the list inside the global table, so the edits below change the test Manager
            // runs.
            List<TestCommandType> commands = Tests_type_table.Find(test => test.Test_id == 100).Test_commands;
            // A bit the robot does not know: no reply, the retries run out and the fail command follows
            commands[1].Api_test_id = 9;
            var run = Run_test(100, step => step.Ok_button);
            // Command 2 gets no reply, so the run goes 1, 2 and then fail command 4, with "No
            // response" as its only value.
            Assert.Equal(new[] { 1, 2, 4 }, run.steps);
            Assert.Equal(("No response", false), (run.result.Result_values.Single(), run.result.Passed));

            run = Run_test(100, step => DialogsUserButton.Cancel);
            // Cancel on the first user message stops the run at command 1 and marks the result
            // canceled.
            Assert.Equal((1, true), (run.steps.Single(), run.result.Canceled));

            // A cancel button that does not stop the test fails the command, its fail next command ends the test
            commands[0].Is_cancel_button_stop_test = false;
            run = Run_test(100, step => DialogsUserButton.Cancel);
            // The run still stops at command 1, but as a failure: neither canceled nor passed.
            Assert.Equal((1, false, false), (run.steps.Single(), run.result.Canceled, run.result.Passed));
        }
    }
}
