using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Conversions shared by the server and the robot API
/// </summary>
public static class GlobalFunctions
{
    /// <summary>
    /// Read one little-endian 16 bit word of a robot packet
    /// </summary>
    public static ushort Convert_byte_array_to_ushort_value(byte[] data, int offset)
    {
        return (ushort)(data[offset] | (data[offset + 1] << 8));
    }

    public static short Convert_ushort_to_short(ushort value)
    {
        return unchecked((short)value);
    }

    /// <summary>
    /// Robot software version parameter: release id in the high word, test id in the low word
    /// </summary>
    public static string Convert_robot_software_version_to_string(uint version)
    {
        return (version >> 16) + "." + (version & 0xFFFF);
    }

    /// <summary>
    /// Sql server list format: comma separated values, for example "21,22"
    /// </summary>
    public static List<string> Convert_db_string_format_to_List(string db_string)
    {
        return db_string.Split(',').Select(value => value.Trim()).Where(value => value != string.Empty).ToList();
    }

    public static List<int> Convert_db_string_format_to_List_int(string db_string)
    {
        return Convert_db_string_format_to_List(db_string).Select(int.Parse).ToList();
    }
}
