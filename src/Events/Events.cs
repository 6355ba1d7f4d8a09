/*
 * Defines the events the server sends to its client and a single publisher that passes each one to
 * the subscribers. Every event is a record derived from BaseEventArgs. Its ToString prints the
 * type name and each public property, writing collections as bracketed item lists. Publish calls
 * the subscribers directly on the caller's thread.
 */
using static GlobalVariables;
using Server.API;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Server.Events
{
    /// <summary>
    /// Base of every event that the server publishes to the client
    /// </summary>
    public abstract record BaseEventArgs
    {
        /// <summary> The event type and its values, collections with their items </summary>
        public sealed override string ToString()
        {
            // Sealing here stops derived records from generating their own ToString, so every
            // event prints this way. For example, BitTestInputsEvent with names a and b and null
            // values gives "BitTestInputsEvent Param_names=[a, b] Param_values=null". An event
            // with no properties, such as RobotResponseEvent, gives its name followed by a space.
            return GetType().Name + " " + string.Join(" ", GetType().GetProperties().Select(property => property.Name + "=" + Format(property.GetValue(this))));
        }

        static string Format(object value)
        {
            // Strings are enumerable too, so they are excluded to print as one value rather than
            // as characters. A null item inside a list prints as empty text.
            if (value is IEnumerable items && !(value is string))
                return "[" + string.Join(", ", items.Cast<object>()) + "]";
            return value?.ToString() ?? "null";
        }
    }

    /// <summary>
    /// Hands every published event to the client subscribers
    /// </summary>
    public class Publisher
    {
        /// <summary>
        /// Created once when the type is first used, and shared by everything that publishes or
        /// subscribes.
        /// </summary>
        public static Publisher Instance { get; } = new Publisher();

        public event Action<BaseEventArgs> Event_published;

        public void Publish(BaseEventArgs base_event)
        {
            // Does nothing without subscribers. A handler that throws stops the later handlers and
            // passes the exception to the caller of Publish.
            Event_published?.Invoke(base_event);
        }
    }

    public record EepromParametersResponseEvent(List<ResponseInfoType> Response_info, List<EepromParamValueType> Eeprom_param_values, bool? Success, bool All_parameters, bool In_progress) : BaseEventArgs;
    public record EepromParameterResponseEvent(short Index, long Value, string Name) : BaseEventArgs;
    public record EepromStringResponseEvent(List<ResponseInfoType> Response_info, Dictionary<string, int> Eeprom_string_dictionary, bool Success) : BaseEventArgs;
    public record TelemetryResponseEvent(List<ResponseInfoType> Response_info, Dictionary<string, int> Telemetry_data_dictionary) : BaseEventArgs;
    public record AnalogDataResponseEvent(List<ResponseInfoType> Response_info, Dictionary<string, int> Analog_data_dictionary) : BaseEventArgs;
    public record ConnectedRobotChangeEvent(RobotType Robot_type, ConnectionType Connection_type) : BaseEventArgs;
    public record RemoteAccessEvent(bool Connected, string Station_name, int Session_id, string Robot_serial_number) : BaseEventArgs;
    public record ServerConnectionEvent(List<TestType> Tests_type_table, List<SoftwareVerions> Software_version_table, string Message, bool? Sql_connection, bool? Files_download = null, int? Files_to_download = null, string Health_check = null) : BaseEventArgs;
    /// <summary>
    /// Uses a settable property instead of a positional one, so it is created with an object
    /// initializer. Like the list fields of the other records, the list takes part in equality by
    /// reference only.
    /// </summary>
    public record ServerSettingEvent : BaseEventArgs
    {
        public List<string> Server_com_ports { get; set; }
    }
    public record UpdateProgressBarEvent(ProccesState Procces_state, double Percentage, string Message) : BaseEventArgs;
    public record BurningResponseEvent(bool Success, string Message = null) : BaseEventArgs;
    public record MainboardReplecementEvent(string Message, bool Check_fail, bool Have_update) : BaseEventArgs;
    public record RobotResponseEvent : BaseEventArgs;
    public record OperationLogResponseEvent(List<OperationEventRow> Operation_events_log, List<BatteryRunTimeRow> Battery_run_time_log) : BaseEventArgs;
    public record LawnOptionsResponseEvent(List<LawnOptionRow> Lawn_options_table, LawnOptionsInfo Lawn_options_info, LawnOptionsAlternativeInfo Lawn_options_alternative_info) : BaseEventArgs;
    public record BitTestInputsEvent(List<string> Param_names, List<string> Param_values) : BaseEventArgs;
    public record BitResultEvent(int Test_id, List<string> Names, List<string> Values, long Errors, long Warnings, List<string> Error_messages) : BaseEventArgs;
    /// <summary> A test command starts; a user_message command waits for one of its buttons </summary>
    public record TestStepEvent(int Test_id, int Command_id, string Command_name, TestFunctions Command_function, DialogsUserButton Ok_button, DialogsUserButton Cancel_button) : BaseEventArgs;
    public record TestResultEvent(int Test_id, bool Passed, bool Canceled, List<string> Result_names, List<string> Result_values, List<string> Failed_results) : BaseEventArgs;
    public record SoftwareUpdatesEvent(bool Check_Fail, bool Have_update, string Error_message, string Version) : BaseEventArgs;
    public record UserMessageEvent(string Header, string Message, string Image_path) : BaseEventArgs;
    public record UserNotificationEvent(int Notification_number, List<string> Notification_messages) : BaseEventArgs;
    public record DebugerEvent(string Message) : BaseEventArgs;
}
