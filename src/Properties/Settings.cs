/*
 * Keeps the server's user settings: the saved com ports, the update baud rate, the dealer logo
 * path, the remote access session data and the distance and time display formats. Each property
 * reads and writes its value through the base class indexer, keyed by a name that must equal the
 * property name. The attribute strings supply the default until a value is saved for the user.
 */
namespace Server.Properties
{
    /// <summary>
    /// User settings of the server, saved in the user's config file
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, made when the type is first used. Synchronized wraps it so that
        /// calls from several threads are serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Every caller gets the same instance, so a value set through it is seen by all of them.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The default is a serialized string array that becomes a StringCollection with one entry,
        /// COM1.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>COM1</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Last_used_com_ports
        {
            get
            {
                // The indexer returns object, so the value is cast back. A key that does not match
                // a defined setting throws instead of returning null.
                return ((global::System.Collections.Specialized.StringCollection)(this["Last_used_com_ports"]));
            }
            set
            {
                this["Last_used_com_ports"] = value;
            }
        }

        /// <summary>
        /// The baud rate is kept as text with a default of 19200, so callers have to parse it
        /// before use.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("19200")]
        public string update_version_baud_rate
        {
            get
            {
                return ((string)(this["update_version_baud_rate"]));
            }
            set
            {
                this["update_version_baud_rate"] = value;
            }
        }

        /// <summary>
        /// The empty default stands for no dealer logo being set.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Dealer_logo_image_path
        {
            get
            {
                return ((string)(this["Dealer_logo_image_path"]));
            }
            set
            {
                this["Dealer_logo_image_path"] = value;
            }
        }

        /// <summary>
        /// The text "0" is converted to an int for the default session id.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int Remote_access_session_id
        {
            get
            {
                return ((int)(this["Remote_access_session_id"]));
            }
            set
            {
                this["Remote_access_session_id"] = value;
            }
        }

        /// <summary>
        /// The key keeps the property's spelling; renaming one side alone breaks the lookup.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Remote_access_staion_name
        {
            get
            {
                return ((string)(this["Remote_access_staion_name"]));
            }
            set
            {
                this["Remote_access_staion_name"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Remote_access_robot_serial_number
        {
            get
            {
                return ((string)(this["Remote_access_robot_serial_number"]));
            }
            set
            {
                this["Remote_access_robot_serial_number"] = value;
            }
        }

        /// <summary>
        /// The text "False" is converted to bool, so distances default to non-feet units.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool distance_format_feet
        {
            get
            {
                return ((bool)(this["distance_format_feet"]));
            }
            set
            {
                this["distance_format_feet"] = value;
            }
        }

        /// <summary>
        /// Also defaults to false, which means the 24 hour time format.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool time_format_twelve_hours
        {
            get
            {
                return ((bool)(this["time_format_twelve_hours"]));
            }
            set
            {
                this["time_format_twelve_hours"] = value;
            }
        }
    }
}
