using static GlobalVariables;

namespace Server.Device_Types
{
    /// <summary>
    /// Base of every device that the server talks to
    /// </summary>
    public abstract class DeviceTypeAPI
    {
        public ConnectionType Connection_type { get; set; }
        public DeviceType Device_type { get; set; }
    }
}
