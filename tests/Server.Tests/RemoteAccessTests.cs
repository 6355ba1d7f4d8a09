/*
 * Tests Manager's remote access and mainboard replacement against the robot script and the stub
 * servers started by ManagerFixture. Each test connects a robot of one type through the fixture,
 * clears the recorded events and then waits for the events Manager publishes in answer. Remote
 * access is checked both when it moves the robot link from the serial port to an HTTP client and
 * when it is refused; replacement is checked with approved parameters, with refusals and with no
 * robot. The tests share Manager's static state, so some end by bringing the robot back on its
 * serial port.
 */
using static GlobalVariables;
using Server.Communication_Types;
using Server.Events;
using Server.Properties;
using Xunit;

namespace Server.Tests
{
    [Collection("Manager")]
    public class RemoteAccessTests
    {
        readonly ManagerFixture fixture;

        public RemoteAccessTests(ManagerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Remote_access_reaches_the_robot_through_the_relay()
        {
            fixture.Connect_robot("RS");
            Manager.Find_robot(false);
            fixture.Clear_events();

            Manager.Remote_access(true, "RS-000123", "Station 1");

            // The session id comes from the published event, so the saved settings are compared
            // against it after Reload reads them again from storage.
            RemoteAccessEvent remote_access = fixture.Wait_for<RemoteAccessEvent>(item => item.Connected && item.Station_name == "Station 1");
            fixture.Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == RobotType.RS_robot && item.Connection_type == ConnectionType.Http_client);
            Settings.Default.Reload();
            // Comparing as tuples checks session id, station name and serial number in one
            // assertion.
            Assert.Equal((remote_access.Session_id, "Station 1", "RS-000123"), (Settings.Default.Remote_access_session_id, Settings.Default.Remote_access_staion_name, Settings.Default.Remote_access_robot_serial_number));
            Assert.True(Manager.Get_robot_telemetry());
            // Telemetry is read before and after Set_incoming_timer_interval, and the device must
            // report HTTP server type 1 in between.
            Manager.Set_incoming_timer_interval(1, 800, 20);
            // The cast holds only while the link is an HttpClientDevice, as the connected-robot
            // event above reported Http_client.
            Assert.Equal(1, ((HttpClientDevice)Manager.Robot_api.Robot_communication_device).Get_http_server_type());
            Assert.True(Manager.Get_robot_telemetry());

            fixture.Clear_events();
            // Ending remote access must bring the RS robot back on the serial port, with up to 20
            // s allowed.
            Manager.Remote_access(false, "", "");
            fixture.Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == RobotType.RS_robot && item.Connection_type == ConnectionType.Serial_port, 20000);
        }

        [Fact]
        public void Remote_access_refused_goes_back_to_the_serial_port()
        {
            fixture.Connect_robot("RS");
            fixture.Clear_events();
            Manager.Remote_access(true, "", "Station 1");
            // An empty serial number is refused with this exact user message.
            fixture.Wait_for<UserMessageEvent>(item => item.Message == "Please enter a vaild robot serial and station name");
            // Nothing was started: the robot stays on its serial port
            Assert.IsType<SerialPortDevice>(Manager.Robot_api.Robot_communication_device);
            Assert.True(Manager.Get_robot_telemetry());

            // A serial that is not accepted yields a remote access event with Connected false for
            // that serial, and the link stays on the serial port.
            Manager.Remote_access(true, "RS-999999", "Station 1");
            fixture.Wait_for<RemoteAccessEvent>(item => !item.Connected && item.Robot_serial_number == "RS-999999");
            Assert.IsType<SerialPortDevice>(Manager.Robot_api.Robot_communication_device);
            // Makes sure an RS robot is connected for later tests; the script is restarted only if
            // Manager no longer reports it connected.
            fixture.Connect_robot("RS");
        }

        /// <summary>
        /// Each row gives the robot type, the robot script's arguments, the software model expected
        /// in the message and the value expected in EEPROM parameter 0 afterwards.
        /// </summary>
        [Theory]
        [InlineData("RC", "--test 3 --robot-serial RC-000999", "4.2", 262146L)]
        [InlineData("RX", "--test 2 --model 3 --robot-serial RX-000999", "6.1", 393217L)]
        public void Mainboard_replacement_writes_the_approved_robot_parameters(string robot_type, string robot_arguments, string software_model, long software_version)
        {
            Manager.Check_network_connection();
            // As in a new session: no mainboard serial is known before the robot's EEPROM strings are read
            Manager.Robot_info.Mainboard_serial_number = null;
            // Extra arguments make Connect_robot always start a new robot script with these
            // options.
            fixture.Connect_robot(robot_type, robot_arguments);
            fixture.Clear_events();

            Manager.Robot_mainboard_replacement(robot_type + "-000123");

            // Replacement can take long, so up to 60 s for its event.
            MainboardReplecementEvent replacement = fixture.Wait_for<MainboardReplecementEvent>(timeout: 60000);
            Assert.StartsWith("Software model: " + software_model + " was updated", replacement.Message);
            Assert.Contains("Replacement procedure was: Successful", replacement.Message);
            // The serial was nulled before connecting, so this value must have been read back from
            // the robot.
            Assert.Equal("MB-000777", Manager.Robot_info.Mainboard_serial_number);
            Assert.Equal(software_version, Manager.Get_robot_eeprom_parameter_value_by_index(0));
            // Reads string 1 from the robot again so the check below sees the written serial
            // rather than an older value.
            Manager.Robot_api.Robot_get_eeprom_string(1, true, 500);
            Assert.Equal(robot_type + "-000123", Manager.Get_robot_eeprom_string_value_by_id(1));
            // Only the RX row also checks parameter 5 for the priority model.
            if (robot_type == "RX")
                Assert.Equal((long)API.RobotAPI.Robot3PriorityModelNumber.KX1000, Manager.Get_robot_eeprom_parameter_value_by_index(5));
        }

        [Fact]
        public void Mainboard_replacement_is_refused()
        {
            Manager.Check_network_connection();
            // Each refusal case starts the robot script with another --test option.
            fixture.Connect_robot("RC", "--test 3");
            fixture.Clear_events();
            Manager.Robot_mainboard_replacement("RC-555555");
            Assert.Contains("Unsuccessful", fixture.Wait_for<MainboardReplecementEvent>().Message);

            fixture.Connect_robot("RC", "--test 2");
            fixture.Clear_events();
            Manager.Robot_mainboard_replacement("RC-000123");
            // With --test 2 the replacement event must report that an update is available.
            fixture.Wait_for<MainboardReplecementEvent>(item => item.Have_update);

            fixture.Clear_events();
            // With the script stopped and no robot reported, replacement is refused with a message
            // asking to connect a robot.
            fixture.Stop("robot");
            fixture.Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == RobotType.None);
            Manager.Robot_mainboard_replacement("RC-000123");
            fixture.Wait_for<MainboardReplecementEvent>(item => item.Message == "Please Connect Robot before performe mainboard replacement");
        }
    }
}
