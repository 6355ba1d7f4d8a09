using static GlobalVariables;
using Server.Communication_Types;
using Server.Device_Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Server.API
{
    /// <summary>
    /// Robot diagnostic API, the protocol common to all robots.
    /// <para>Frame: 0x7E, message id, 0 = request / 1 = reply, 0, payload length (2 bytes), payload, checksum (sum of the bytes before it).</para>
    /// <para>Words are little-endian; parameter values are 32 bit signed, low word first.</para>
    /// </summary>
    public class RobotAPI : DeviceTypeAPI
    {
        const byte FRAME_START = 0x7E;
        const byte FRAME_REPLY = 1;
        const int FRAME_HEADER_LENGTH = 6;
        const int MAX_API_PARAMETERS = 100;

        public enum Robot3ModelNumber { RX100 = 1, RX600 = 2, KX1000 = 3, RX1000 = 4 }
        public enum Robot3PriorityModelNumber { RX100_RX600 = 10, KX1000 = 11, RX1000 = 12 }

        /// <summary> Indexes of the telemetry reply, the same for every robot </summary>
        public enum TelemetryId
        {
            battery_voltage = 0, drive_left_pwm = 1, drive_right_pwm = 2, drive_left_direction = 3, robot_model = 4, software_version_test_id = 5,
            drive_right_direction = 6, mow_left_pwm = 7, mow_right_pwm = 8, mow_left_direction = 9, mow_right_direction = 10, mow_time = 11,
            robot_date = 12, robot_time = 13, last_button = 14, automatic_operation = 15, final_test_enable = 16, sleep_counter = 17,
            keep_alive_count = 18
        }

        /// <summary> Indexes of the analog data reply </summary>
        public enum AnalogDataId { battery_current = 0, drive_left_current = 1, drive_right_current = 2, mow_current = 3, temperature = 4 }

        public List<ResponseInfoType> Response_info => Manager.Response_info;
        protected int Bit_test_id;
        public static long Requested_eeprom_param_value;
        public AutoResetEvent Eeprom_params_received = new AutoResetEvent(false);
        public int Received_string_id;

        AutoResetEvent[] reply_received;
        readonly List<byte> incoming_data = new List<byte>();
        CommunicationTypeAPI communication_device;

        /// <summary> The link to the robot, it carries over to the API of a newly found robot type </summary>
        public CommunicationTypeAPI Robot_communication_device
        {
            get { return communication_device; }
            set
            {
                communication_device = value;
                if (value != null)
                    value.Data_received = Add_incoming_data;
            }
        }

        protected RobotAPI(ConnectionType connection_type)
        {
            Robot_communication_device = Manager.Robot_api?.Robot_communication_device;
            Set_Connection_Type(connection_type);

            int messages_count = Enum_values("ApiMessageId").Max() + 1;
            Manager.Response_info = Enumerable.Range(0, messages_count).Select(message_id => new ResponseInfoType
            {
                api_parameters = Enumerable.Range(0, MAX_API_PARAMETERS).Select(index => new ApiParameterType()).ToArray()
            }).ToList();
            reply_received = Enumerable.Range(0, messages_count).Select(message_id => new AutoResetEvent(false)).ToArray();

            GlobalVariables.Eeprom_param_values = Enum_values("EepromParameterId").Select(parameter_id => new EepromParamValueType { Parameter_id = parameter_id }).ToList();
            GlobalVariables.Telemetry_data_dictionary = Get_enum_names("TelemetryId").ToDictionary(item => item.Value, item => item.Key);
            GlobalVariables.Analog_data_dictionary = Get_enum_names("AnalogDataId").ToDictionary(item => item.Value, item => item.Key);
            GlobalVariables.Eeprom_string_dictionary = Get_enum_names("EepromStringId").ToDictionary(item => item.Value, item => item.Key);
        }

        #region Enums
        /// <summary> An enum of the robot's API, or of this class when it is the same for every robot </summary>
        Type Nested_enum(string enum_name)
        {
            return GetType().GetNestedType(enum_name) ?? typeof(RobotAPI).GetNestedType(enum_name);
        }

        IEnumerable<int> Enum_values(string enum_name)
        {
            return Enum.GetValues(Nested_enum(enum_name)).Cast<int>();
        }

        Dictionary<int, string> Get_enum_names(string enum_name)
        {
            Type enum_type = Nested_enum(enum_name);
            return Enum_values(enum_name).ToDictionary(value => value, value => Enum.GetName(enum_type, value));
        }

        public Dictionary<int, string> Get_eeprom_param_names()
        {
            return Get_enum_names("EepromParameterId");
        }

        public Dictionary<int, string> Get_eeprom_string_names()
        {
            return Get_enum_names("EepromStringId");
        }

        public Dictionary<int, string> Get_miscellaneous_names()
        {
            return Get_enum_names("MiscellaneousType");
        }
        #endregion

        #region Connection
        public ConnectionType Get_robot_connection_type()
        {
            return Connection_type;
        }

        public void Set_Connection_Type(ConnectionType connection_type)
        {
            Connection_type = connection_type;
            if (connection_type == ConnectionType.Serial_port && !(Robot_communication_device is SerialPortDevice))
                Robot_communication_device = new SerialPortDevice();
            else if (connection_type == ConnectionType.Http_client && !(Robot_communication_device is HttpClientDevice))
                Robot_communication_device = new HttpClientDevice();
        }

        /// <summary>
        /// Open the port when needed and ask for the robot configuration
        /// </summary>
        /// <returns>Robot type, None if no robot answered</returns>
        public RobotType Find_robot(string com_port)
        {
            if (Robot_communication_device is SerialPortDevice serial_port && (!serial_port.Is_open() || serial_port.Get_port_name() != com_port))
            {
                serial_port.Close();
                serial_port.Port_name = com_port;
                serial_port.Open(3, false);
            }
            int wait_time = Robot_communication_device is HttpClientDevice http_device ? http_device.Configuration_wait_time : Manager.SHORT_TIME_FOR_ROBOT_RESPONSE;
            return Robot_get_configuration(true, wait_time);
        }

        /// <summary>
        /// Wait for the reply to a bluetooth miscellaneous request that says the robot's bluetooth link is up
        /// </summary>
        public bool Wait_for_ble_connection(int timeout)
        {
            int message_id = Manager.Get_robot_api_message_id("miscellaneous");
            return reply_received[message_id].WaitOne(timeout) && Response_info[message_id].api_parameters[0].parameter == 1;
        }

        /// <summary>
        /// The robot answers on its UART link
        /// </summary>
        public bool Wait_for_uart_connection(int timeout)
        {
            return Dummy(timeout);
        }
        #endregion

        #region Send
        bool Send_message(string message_name, IEnumerable<int> values = null, bool wait_for_ack = false, int max_waiting_time = 0, byte[] data = null)
        {
            return Send_message(Manager.Get_robot_api_message_id(message_name), values, wait_for_ack, max_waiting_time, data);
        }

        /// <summary>
        /// Send a request to the robot
        /// </summary>
        /// <returns>false if it could not be sent, or no reply came in time when waiting for it</returns>
        bool Send_message(int message_id, IEnumerable<int> values, bool wait_for_ack, int max_waiting_time, byte[] data)
        {
            byte[] payload = (values ?? Enumerable.Empty<int>()).SelectMany(BitConverter.GetBytes).Concat(data ?? new byte[0]).ToArray();
            List<byte> frame = new List<byte> { FRAME_START, (byte)message_id, 0, 0, (byte)payload.Length, (byte)(payload.Length >> 8) };
            frame.AddRange(payload);
            frame.Add((byte)frame.Sum(value => value));

            reply_received[message_id].Reset();
            if (Robot_communication_device == null || !Robot_communication_device.Send(frame.ToArray()))
                return false;
            return !wait_for_ack || reply_received[message_id].WaitOne(max_waiting_time);
        }

        public RobotType Robot_get_configuration(bool wait_for_ack, int max_waiting_time)
        {
            if (!Send_message("configuration", null, wait_for_ack, max_waiting_time))
                return RobotType.None;
            if (wait_for_ack)
                return (RobotType)Response_info[Manager.Get_robot_api_message_id("configuration")].api_parameters[0].parameter;
            return Manager.Robot_info.Robot_type;
        }

        public void Robot_connector_keep_alive(int value)
        {
            Send_message("connector_keep_alive", new[] { value });
        }

        public void Robot_reset_sleep_counter(int value)
        {
            Send_message("reset_sleep_counter", new[] { value });
        }

        public void Robot_set_debug_misc_bitmap(uint value, int second = 0)
        {
            Send_message("debug_misc_bitmap_set", new[] { (int)value, second });
        }

        public void Robot_get_debug_misc_bitmap(int value)
        {
            Send_message("debug_misc_bitmap_get", new[] { value });
        }

        public void Robot_get_eeprom_param(short index)
        {
            Send_message("eeprom_param_get", new int[] { index });
        }

        public void Robot_get_eeprom_params(int api_message_id, short first_param_index, short last_param_index, bool get_default_params, bool wait_for_ack, int max_waiting_time)
        {
            Send_message(api_message_id, new int[] { first_param_index, last_param_index }, wait_for_ack, max_waiting_time, null);
        }

        public bool Robot_set_eeprom_param(int param_id, uint param_value)
        {
            return Send_message("eeprom_param_set", new[] { param_id, (int)param_value }, true, Manager.SHORT_TIME_FOR_ROBOT_RESPONSE);
        }

        public void Robot_get_eeprom_string(int string_index, bool wait_for_ack, int max_waiting_time)
        {
            Send_message("eeprom_string_get", new[] { string_index }, wait_for_ack, max_waiting_time);
        }

        public bool Robot_set_eeprom_string(int string_id, string value)
        {
            return Send_message("eeprom_string_set", new[] { string_id }, true, Manager.SHORT_TIME_FOR_ROBOT_RESPONSE, Encoding.ASCII.GetBytes(value));
        }

        public void Robot_get_analog_data()
        {
            Send_message("analog_data");
        }

        public void Robot_get_telemetry()
        {
            Send_message("telemetry");
        }

        public void Set_robot_date_time()
        {
            DateTime now = DateTime.Now;
            Send_message("date_time_set", new[] { now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second });
        }

        /// <summary>
        /// Start the bit test of that name in the input params table (or of that BitNormalNumber name)
        /// </summary>
        public void Robot_start_bit(byte test_type, string test_name, Dictionary<int, string> param_to_change)
        {
            BitTestInputParam test = Bit_input_params_table.Find(row => row.robot_type == (int)Manager.Robot_info.Robot_type && row.test_name == test_name);
            Robot_start_bit(test_type, test?.test_id ?? Manager.Get_index_of_enum_value("BitNormalNumber", test_name), param_to_change);
        }

        /// <summary>
        /// Start a bit test: test type, test id, then the input values of its row in the input params table, param_to_change (input index -> new value) applied
        /// </summary>
        public void Robot_start_bit(byte test_type, int test_id, Dictionary<int, string> param_to_change)
        {
            Bit_test_id = test_id;
            BitTestInputParam test = Bit_input_params_table.Find(row => row.robot_type == (int)Manager.Robot_info.Robot_type && row.test_id == test_id);
            List<int> values = new List<int> { test_type, test_id };
            if (test != null)
                values.AddRange(test.input_params.Select((param, index) =>
                    param_to_change != null && param_to_change.TryGetValue(index, out string new_value) && int.TryParse(new_value, out int value) ? value : param.param_value));
            Send_message("bit", values);
        }

        /// <summary>
        /// Send a request by its message id, its reply is kept in Response_info
        /// </summary>
        /// <returns>false if it could not be sent, or no reply came in time when waiting for it</returns>
        public bool Robot_send_api_message(int message_id, List<int> values, bool wait_for_ack, int max_waiting_time)
        {
            return Send_message(message_id, values, wait_for_ack, max_waiting_time, null);
        }

        public void Robot_automatic_operation(List<byte> parameters)
        {
            Send_message("automatic_operation", parameters.Select(value => (int)value));
        }

        public bool Factory_default_performe(FactoryDefaultType factory_default_type, bool wait_for_ack, int max_waiting_time)
        {
            return Send_message("factory_default", new[] { (int)factory_default_type }, wait_for_ack, max_waiting_time);
        }

        public bool Reset(bool wait_for_ack, int max_waiting_time)
        {
            return Send_message("reset", null, wait_for_ack, max_waiting_time);
        }

        public bool Dummy(int max_waiting_time)
        {
            return Send_message("dummy", null, true, max_waiting_time);
        }

        public void Final_test_enable()
        {
            Send_message("final_test_enable");
        }

        public bool Robot_send_miscellaneous(int miscellaneous_type, List<byte> parameters, bool wait_for_ack, int max_waiting_time)
        {
            IEnumerable<int> values = new[] { miscellaneous_type }.Concat((parameters ?? new List<byte>()).Select(value => (int)value));
            return Send_message("miscellaneous", values, wait_for_ack, max_waiting_time);
        }

        public void Robot_fake_button_press(byte button_index)
        {
            Send_message("fake_button_press", new int[] { button_index });
        }

        public void Mow_motors_enable(short time, byte left_pwm, byte right_pwm, byte left_direction, byte right_direction)
        {
            Send_message("mow_motors", new int[] { time, left_pwm, right_pwm, left_direction, right_direction });
        }

        public void Drive_motors_enable(byte left_direction, byte right_direction, byte left_pwm, byte right_pwm)
        {
            Send_message("drive_motors", new int[] { left_direction, right_direction, left_pwm, right_pwm });
        }
        #endregion

        #region Logs and lawn options
        /// <summary>
        /// Send a request and wait for its reply
        /// </summary>
        /// <returns>The reply values, null if no reply came in time</returns>
        int[] Get_reply_values(string message_name, IEnumerable<int> values = null)
        {
            if (!Send_message(message_name, values, true, Manager.SHORT_TIME_FOR_ROBOT_RESPONSE))
                return null;
            return Response_info[Manager.Get_robot_api_message_id(message_name)].api_parameters.Select(item => (int)item.parameter).ToArray();
        }

        /// <summary>
        /// Read a table whose reply is the rows count, then the values of each row
        /// </summary>
        /// <returns>The rows, null if no reply came in time</returns>
        List<T> Get_rows<T>(string message_name, int row_length, Func<int[], T> new_row)
        {
            int[] values = Get_reply_values(message_name);
            if (values == null)
                return null;
            int rows_count = Math.Min(values[0], (values.Length - 1) / row_length);
            return Enumerable.Range(0, rows_count).Select(row => new_row(values.Skip(1 + row * row_length).Take(row_length).ToArray())).ToList();
        }

        /// <summary>
        /// Send values to store and wait for the stored values
        /// </summary>
        /// <returns>true if the robot stored the values sent</returns>
        bool Set_values(string message_name, int[] values)
        {
            return Get_reply_values(message_name, values)?.Take(values.Length).SequenceEqual(values) == true;
        }

        public void Erase_operation_log()
        {
            Send_message("operation_log_erase", null, true, Manager.SHORT_TIME_FOR_ROBOT_RESPONSE);
        }

        public void Erase_battery_run_time_log()
        {
            Send_message("battery_run_time_log_erase", null, true, Manager.SHORT_TIME_FOR_ROBOT_RESPONSE);
        }

        public List<OperationEventRow> Get_operation_events_log_table()
        {
            return Get_rows("operation_log_get", 3, row => new OperationEventRow(row[0], row[1], row[2]));
        }

        public List<BatteryRunTimeRow> Get_battery_run_time_log_table()
        {
            return Get_rows("battery_run_time_log_get", 3, row => new BatteryRunTimeRow(row[0], row[1], row[2]));
        }

        public List<LawnOptionRow> Get_lawn_options_table()
        {
            return Get_rows("lawn_options_get", 2, row => new LawnOptionRow(row[0], row[1]));
        }

        public LawnOptionsInfo Get_lawn_options_info()
        {
            int[] values = Get_reply_values("lawn_options_info_get");
            return values == null ? null : new LawnOptionsInfo(values[0], values[1], values[2], values[3]);
        }

        public LawnOptionsAlternativeInfo Get_lawn_options_alternative_info()
        {
            int[] values = Get_reply_values("lawn_options_alternative_info_get");
            return values == null ? null : new LawnOptionsAlternativeInfo(values[0], values[1], values[2]);
        }

        public bool Send_lawn_options_info(LawnOptionsInfo lawn_options_info)
        {
            return Set_values("lawn_options_info_set", new[] { lawn_options_info.Lawn_area, lawn_options_info.Mowing_height, lawn_options_info.Edge_cut, lawn_options_info.Working_days });
        }

        public bool Send_lawn_options_info(LawnOptionsAlternativeInfo lawn_options_alternative_info)
        {
            return Set_values("lawn_options_alternative_info_set", new[] { lawn_options_alternative_info.Enabled, lawn_options_alternative_info.Mowing_height, lawn_options_alternative_info.Working_days });
        }
        #endregion

        #region Receive
        /// <summary>
        /// Collect the incoming bytes into frames and analyze every whole reply
        /// </summary>
        void Add_incoming_data(byte[] data)
        {
            incoming_data.AddRange(data);
            while (true)
            {
                int start_index = incoming_data.IndexOf(FRAME_START);
                incoming_data.RemoveRange(0, start_index == -1 ? incoming_data.Count : start_index);
                if (incoming_data.Count < FRAME_HEADER_LENGTH)
                    return;
                int frame_length = FRAME_HEADER_LENGTH + (incoming_data[4] | incoming_data[5] << 8) + 1;
                if (incoming_data.Count < frame_length)
                    return;

                byte[] frame = incoming_data.GetRange(0, frame_length).ToArray();
                if (frame[2] != FRAME_REPLY || (byte)frame.Take(frame_length - 1).Sum(value => value) != frame[frame_length - 1] || frame[1] >= Response_info.Count)
                {
                    incoming_data.RemoveAt(0);
                    continue;
                }
                incoming_data.RemoveRange(0, frame_length);
                try
                {
                    Analyze_incoming_packet(frame);
                }
                catch (Exception ex)
                {
                    Manager.Catch_exception(ex, nameof(Analyze_incoming_packet));
                }
            }
        }

        void Analyze_incoming_packet(byte[] incoming_packet)
        {
            int message_id = incoming_packet[1];
            string message_name = Manager.Get_robot_api_message_id(message_id);
            ApiParameterType[] api_parameters = Response_info[message_id].api_parameters;

            switch (message_name)
            {
                case "bit":
                    Analyze_incoming_bit_message(incoming_packet);
                    break;
                case "eeprom_string_get":
                    Analyze_incoming_eeprom_string_get_message(incoming_packet);
                    Manager.Api_params_returned.Set();
                    break;
                default:
                    for (int index = 0; FRAME_HEADER_LENGTH + index * 4 + 4 < incoming_packet.Length && index < api_parameters.Length; index++)
                        api_parameters[index].parameter = BitConverter.ToInt32(incoming_packet, FRAME_HEADER_LENGTH + index * 4);
                    break;
            }

            switch (message_name)
            {
                case "configuration":
                    Manager.Robot_info.Software_release_id = (int)api_parameters[1].parameter;
                    Manager.Robot_info.Software_test_id = (int)api_parameters[2].parameter;
                    Manager.Robot_info.Api_version = (int)api_parameters[3].parameter;
                    Manager.Robot_info.Mainboard_version = (int)api_parameters[4].parameter;
                    break;
                case "eeprom_param_get":
                    Requested_eeprom_param_value = api_parameters[1].parameter;
                    Eeprom_params_received.Set();
                    break;
                case "eeprom_params_get":
                case "eeprom_default_params_get":
                    Eeprom_params_received.Set();
                    break;
                case "telemetry":
                case "analog_data":
                case "miscellaneous":
                    Manager.Api_params_returned.Set();
                    break;
            }
            reply_received[message_id].Set();
        }

        /// <summary>
        /// Bit reply: status word at byte 6; from configuration Robot_Configuration_Arm on the count of the words that follow it at byte 8,
        /// the number of inputs, errors and warnings (high word first), the input values and the output values, named from the bit tables
        /// </summary>
        public virtual void Analyze_incoming_bit_message(byte[] incoming_packet)
        {
            ApiParameterType[] api_parameters = Response_info[Manager.Get_robot_api_message_id("bit")].api_parameters;
            api_parameters[0].parameter = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, FRAME_HEADER_LENGTH);
            if (Manager.Robot_info.Robot_configuration < Server.Robot.ConfigurationType.Robot_Configuration_Arm)
            {
                Manager.Test_result_handler(Bit_test_id, null, null, api_parameters[0].parameter, 0, false);
                return;
            }

            int words_count = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, FRAME_HEADER_LENGTH + 2);
            for (int index = 0; index <= words_count && index + 1 < api_parameters.Length && FRAME_HEADER_LENGTH + 3 + index * 2 < incoming_packet.Length - 1; index++)
                api_parameters[index + 1].parameter = GlobalFunctions.Convert_ushort_to_short(GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, FRAME_HEADER_LENGTH + 2 + index * 2));

            int inputs_count = (int)Math.Max(0, api_parameters[2].parameter);
            long errors = (api_parameters[3].parameter & 0xFFFF) << 16 | api_parameters[4].parameter & 0xFFFF;
            long warnings = (api_parameters[5].parameter & 0xFFFF) << 16 | api_parameters[6].parameter & 0xFFFF;
            List<string> names = new List<string> { "Number of output parameters", "Number of input parameters", "Test Errors", "Test Warnings" };
            List<string> values = new List<string> { api_parameters[1].parameter.ToString(), inputs_count.ToString(), $"0X{errors:X}", $"0X{warnings:X}" };

            // Input names start at the second input param of the table, the first one is not sent back
            IEnumerable<string> input_names = Bit_input_params_table.Find(row => row.test_id == Bit_test_id && row.robot_type == (int)Manager.Robot_info.Robot_type)?.input_params.Skip(1).Take(inputs_count).Select(param => param.param_name);
            IEnumerable<string> output_names = Bit_output_params_table.Find(row => row.test_id == Bit_test_id && row.robot_type == (int)Manager.Robot_info.Robot_type)?.output_param_names;
            List<(string name, int slot)> named_slots = (input_names ?? new string[0]).Select((name, index) => (name, slot: 7 + index))
                .Concat((output_names ?? new string[0]).Select((name, index) => (name, slot: 7 + inputs_count + index))).Where(item => item.slot < api_parameters.Length).ToList();
            names.AddRange(named_slots.Select(item => item.name));
            values.AddRange(named_slots.Select(item => api_parameters[item.slot].parameter.ToString()));

            Manager.Test_result_handler(Bit_test_id, names, values, errors, warnings, true);
        }

        /// <summary>
        /// Store the received string at its string id
        /// </summary>
        public virtual void Analyze_incoming_eeprom_string_get_message(byte[] incoming_packet)
        {
            Received_string_id = BitConverter.ToInt32(incoming_packet, FRAME_HEADER_LENGTH);
            Response_info[Manager.Get_robot_api_message_id("eeprom_string_get")].api_parameters[Received_string_id].parameter_string =
                Encoding.ASCII.GetString(incoming_packet, FRAME_HEADER_LENGTH + 4, incoming_packet.Length - FRAME_HEADER_LENGTH - 5);
        }
        #endregion
    }

    /// <summary> Lawn options of the robot: area in square meters, mowing height in mm, edge cut 0/1, working days bitmap (bit 0 = Sunday) </summary>
    public record LawnOptionsInfo(int Lawn_area, int Mowing_height, int Edge_cut, int Working_days);

    /// <summary> Alternative lawn options of the robot, used on its working days when enabled (0/1) </summary>
    public record LawnOptionsAlternativeInfo(int Enabled, int Mowing_height, int Working_days);

    /// <summary> One row of the lawn options table: the options of the info, then of the alternative info, in their order </summary>
    public record LawnOptionRow(int Option_id, int Value);

    /// <summary> One row of the operation events log: Unix time, event code, value </summary>
    public record OperationEventRow(int Time, int Event_code, int Value);

    /// <summary> One row of the battery run-time log: Unix time, run time in minutes, charge cycles </summary>
    public record BatteryRunTimeRow(int Time, int Run_time, int Charge_cycles);
}
