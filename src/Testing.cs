using static GlobalVariables;
using Server.Device_Types;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Server
{
    /// <summary>
    /// Runs the diagnostic tests of the tests table and handles the bit results
    /// </summary>
    public static class Testing
    {
        public static bool Test_canceled;

        public static void Set_Device_under_test(DeviceTypeAPI device, DeviceType device_type)
        {
        }

        public static Task Start_test(int test_id)
        {
            throw new System.NotImplementedException();
        }

        public static void User_response_ready(DialogsUserButton user_selected_button)
        {
        }

        public static void Bit_result_handler(int bit_test_id, List<string> output_names, List<string> output_values, long bit_errors, long bit_warnings)
        {
        }

        public static void Diagnostic_bit_result_handler(long bit_errors, long bit_warnings, bool smart_test)
        {
        }
    }
}
