/*
 * Tests the serial link between Manager and the robot script: finding the robot, losing and
 * finding it again, the port, telemetry, analog data, EEPROM parameters and strings, background
 * settings, the debug bitmap, commands and the enum helpers of the robot API. Each test connects a
 * robot of one type through ManagerFixture, which starts the script only when another type or
 * options are needed or the link was lost, then calls Manager and checks the values it reads back.
 * Commands are checked by reading the telemetry field they change, looked up by name through
 * Telemetry.
 */
using static GlobalVariables;
using Server.API;
using Server.Events;
using Server.Properties;
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Server.Tests
{
    [Collection("Manager")]
    public class RobotLinkTests
    {
        readonly ManagerFixture fixture;

        public RobotLinkTests(ManagerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Maps a telemetry field name to its index and returns that field's value from Manager.
        /// </summary>
        static long Telemetry(string name)
        {
            return Manager.Get_robot_telemetry_by_index(Telemetry_data_dictionary[name], true);
        }

        /// <summary>
        /// Each row gives the robot type and the software test id that type's script must report.
        /// </summary>
        [Theory]
        [InlineData("RS", 7)]
        [InlineData("RC", 2)]
        [InlineData("RX", 1)]
        public void Start_finds_the_robot_and_reads_its_strings_and_telemetry(string robot_type, int software_test_id)
        {
            fixture.Connect_robot(robot_type);

            Assert.Equal(robot_type + "-000123", Manager.Get_robot_info().Robot_serial_number);
            Assert.Equal("MB-000777", Manager.Robot_info.Mainboard_serial_number);
            Assert.Equal(software_test_id, Manager.Robot_info.Software_test_id);
            // The port just used is saved first in the recently used ports list.
            Assert.Equal(ManagerFixture.ROBOT_PORT, Settings.Default.Last_used_com_ports[0]);
            // The API object in use must be named after the type, e.g. RSAPI for RS, ignoring
            // case.
            Assert.Equal(robot_type + "API", Manager.Robot_api.GetType().Name, ignoreCase: true);
        }

        [Fact]
        public void Lost_robot_is_found_again()
        {
            fixture.Connect_robot("RS");
            fixture.Clear_events();
            // Stopping the script must make Manager publish a change to no robot and drop its
            // robot info.
            fixture.Stop("robot");
            fixture.Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == RobotType.None);
            Assert.Null(Manager.Get_robot_info());

            // The link was lost, so Connect_robot starts the script again even though Robot_type
            // still says RS.
            fixture.Connect_robot("RS");
            fixture.Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == RobotType.RS_robot);
            // A further search with an empty port keeps the robot connected.
            Manager.Find_robot(true, "");
            Assert.True(Manager.Robot_info.Is_connected);
        }

        [Fact]
        public void Port_settings_close_and_open_the_port()
        {
            fixture.Connect_robot("RS");
            fixture.Clear_events();
            Assert.Equal(ManagerFixture.ROBOT_PORT, Manager.Get_com_setting());
            Manager.Get_all_ports();
            fixture.Wait_for<ServerSettingEvent>(item => item.Server_com_ports != null);

            // true closes the port; false opens it again, after which the robot must answer
            // Robot_dummy.
            Manager.Close_com_port(true);
            Assert.False(Manager.Robot_api.Robot_communication_device.Is_open());
            Manager.Close_com_port(false);
            Assert.True(Manager.Robot_dummy());
        }

        [Fact]
        public void Telemetry_and_analog_data_come_from_the_robot()
        {
            fixture.Connect_robot("RS");
            // The third value, 30, must show up in telemetry as drive_left_pwm.
            Manager.Robot_drive_motors_enable(1, 0, 30, 40);
            Assert.Equal(30, Telemetry("drive_left_pwm"));
            Assert.Equal(7, Manager.Robot_info.Software_test_id);

            fixture.Clear_events();
            // Both periodic streams are enabled; the analog data wait passes once
            // drive_right_current reads 400 within the default 10 s.
            Manager.Robot_enable_telemetry(true, 100);
            Manager.Robot_enable_analog_data(true, 100);
            fixture.Wait_for<TelemetryResponseEvent>();
            // The value is found through the analog data message id, then the parameter index of
            // drive_right_current.
            fixture.Wait_for<AnalogDataResponseEvent>(item => item.Response_info[Manager.Get_robot_api_message_id("analog_data")].api_parameters[Analog_data_dictionary["drive_right_current"]].parameter == 400);
            // Streams and motors are turned off so later tests start from a quiet robot.
            Manager.Robot_enable_telemetry(false);
            Manager.Robot_enable_analog_data(false);
            Manager.Robot_drive_motors_enable(0, 0, 0, 0);
        }

        [Fact]
        public void Eeprom_parameters_are_read_and_changed()
        {
            fixture.Connect_robot("RC");
            // The parameter index is looked up by its enum name rather than fixed.
            short max_speed = (short)Manager.Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_MAX_SPEED");
            Manager.Set_robot_eeprom_param(max_speed, 77);
            Assert.Equal(77, Manager.Get_robot_eeprom_parameter_value_by_index(max_speed));

            fixture.Clear_events();
            Assert.True(Manager.Get_robot_eeprom_parameters());
            // Both call forms must succeed; the parameter list must then hold max speed with value
            // 77 and default 100.
            Assert.True(Manager.Get_robot_eeprom_parameters(true));
            fixture.Wait_for<EepromParametersResponseEvent>(item => item.Success == true);
            EepromParamValueType parameter = Eeprom_param_values.Single(item => item.Parameter_id == max_speed);
            Assert.Equal((77, 100), (parameter.Parameter_value, parameter.Parameter_default_value));
            Assert.Equal("API_EEPROM_PARAM_ID_MAX_SPEED", Manager.Get_robot_eeprom_param_names()[max_speed]);

            // A mainboard factory default puts max speed back to its default of 100.
            Manager.Robot_factory_default(FactoryDefaultType.type_mainboard, true, 500, false);
            Assert.Equal(100, Manager.Get_robot_eeprom_parameter_value_by_index(max_speed));
        }

        [Fact]
        public void Eeprom_strings_are_read_and_changed()
        {
            fixture.Connect_robot("RS");
            Assert.True(Manager.Set_robot_eeprom_string(3, "Backyard"));
            Assert.Equal("Backyard", Manager.Get_robot_eeprom_string_value_by_id(3));
            // String 1 still holds the serial the script started with.
            Assert.Equal("RS-000123", Manager.Get_robot_eeprom_string_value_by_id(1));
            Assert.Equal("API_EEPROM_STRING_ID_ROBOT_NAME", Manager.Get_robot_eeprom_string_names()[3]);
            Assert.Equal("bluetooth_device_name", Manager.Get_robot_miscellaneous_names()[2]);
        }

        [Fact]
        public void Robot_settings_are_read_in_the_background()
        {
            fixture.Connect_robot("RS");
            // Cleared so the wait only passes once the background read sets it again.
            Received_all_robot_settings = false;
            Manager.Robot_enable_get_settings();
            Assert.True(ManagerFixture.Wait_until(() => Received_all_robot_settings, 20000));

            // A robot that stops answering: the retries run out and the background task goes on
            fixture.Stop("robot");
            // Set to true first so the check below shows that a read with no robot answering
            // clears it.
            Received_all_robot_settings = true;
            Manager.Robot_enable_get_settings();
            // Up to 40 s for the background task to give up and turn the settings read off.
            Assert.True(ManagerFixture.Wait_until(() => !Manager.Robot_get_setting_enable, 40000));
            Assert.False(Received_all_robot_settings);
        }

        [Fact]
        public void Debug_bitmap_is_set_in_the_robot()
        {
            fixture.Connect_robot("RS");
            short bitmap_index = (short)Manager.Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP");
            // Bitmap 5 is stored when debug is enabled, read back through debug_misc_bitmap_get,
            // and set to 0 when debug is disabled.
            Manager.Set_robot_debug_misc_bitmap(5);
            Manager.Robot_debug_enable(true);
            Assert.Equal(5, Manager.Get_robot_eeprom_parameter_value_by_index(bitmap_index));
            Manager.Get_robot_debug_misc_bitmap();
            // The response arrives on its own, so its first parameter is polled until it reads 5.
            Assert.True(ManagerFixture.Wait_until(() => Manager.Response_info[Manager.Get_robot_api_message_id("debug_misc_bitmap_get")].api_parameters[0].parameter == 5));

            Manager.Robot_debug_enable(false);
            Assert.Equal(0, Manager.Get_robot_eeprom_parameter_value_by_index(bitmap_index));
        }

        [Fact]
        public void Commands_are_seen_in_the_robot_telemetry()
        {
            fixture.Connect_robot("RC");
            Manager.Robot_mow_motors_enable(120, 50, 60, 1, 0);
            Manager.Robot_extra_function(ExtraFunctionType.type_final_test_enable);
            Manager.Set_robot_date_time();
            // The commands get a moment before telemetry is read: mow values 120, 50, 60 and final
            // test 1.
            Thread.Sleep(300);
            Assert.Equal((120, 50, 60), (Telemetry("mow_time"), Telemetry("mow_left_pwm"), Telemetry("mow_right_pwm")));
            Assert.Equal(1, Telemetry("final_test_enable"));
            // Today's date as a yyyyMMdd number must match robot_date after Set_robot_date_time.
            Assert.Equal(long.Parse(DateTime.Now.ToString("yyyyMMdd")), Telemetry("robot_date"));
            // Before any fake press the last button is the stop/cancel index; pressing button 1
            // changes it to 1.
            Assert.Equal(Manager.Get_index_of_enum_value("RobotButtonsIndex", "button_stop_cancel"), Telemetry("last_button"));
            Manager.Robot_fake_button_press(1);
            Assert.Equal(1, Telemetry("last_button"));

            long keep_alive_count = Telemetry("keep_alive_count");
            Manager.Robot_enable_keep_alive(true, 0);
            // Keep-alive must raise the counter by exactly one from the value read before.
            Assert.True(ManagerFixture.Wait_until(() => Telemetry("keep_alive_count") == keep_alive_count + 1));
            Thread.Sleep(1100);
            Manager.Robot_reset_sleep_counter(true, 0);
            Assert.True(ManagerFixture.Wait_until(() => Telemetry("sleep_counter") == 0));
            Assert.True(Manager.Robot_miscellaneous("eeprom_param_id_number", null, true));
            Assert.Equal(RobotType.RC_robot, Manager.Robot_get_configuration(true));

            // The reset must clear the final_test_enable set above.
            Assert.True(Manager.Robot_reset(true, true));
            Assert.Equal(0, Telemetry("final_test_enable"));
            fixture.Clear_events();
            // Wait_for_robot_response must lead to a RobotResponseEvent.
            Manager.Wait_for_robot_response();
            fixture.Wait_for<RobotResponseEvent>();
        }

        [Fact]
        public void Enum_helpers_read_the_robot_api_enums()
        {
            fixture.Connect_robot("RX");
            Assert.Equal(2, Manager.Get_index_of_enum_value("ApiMessageId", "telemetry"));
            // A name not in the enum gives -1.
            Assert.Equal(-1, Manager.Get_index_of_enum_value("ApiMessageId", "no_such_message"));
            Assert.Contains("button_stop", Manager.Get_enum_as_list("RobotButtonsIndex"));
            // The largest EepromStringId value must be 3.
            Assert.Equal(3, Manager.Get_max_value_of_enum("EepromStringId"));
            // Turning the message id of eeprom_string_get back into a name must give
            // eeprom_string_get again.
            Assert.Equal("eeprom_string_get", Manager.Get_robot_api_message_id(Manager.Get_robot_api_message_id("eeprom_string_get")));
            Assert.Equal(new[] { "bit_drive_motors", "bit_mow_motor" }, Manager.Get_robot_bits(RobotType.RX_robot));
            // RS and RC must have the same robot bits.
            Assert.Equal(Manager.Get_robot_bits(RobotType.RS_robot), Manager.Get_robot_bits(RobotType.RC_robot));
        }
    }
}
