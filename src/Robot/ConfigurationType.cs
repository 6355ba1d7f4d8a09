namespace Server.Robot
{
    /// <summary>
    /// Robot configurations of the software versions table
    /// </summary>
    public static class ConfigurationType
    {
        /// <summary> From this configuration on, the robot sends counts and values in its bit message </summary>
        public const int Robot_Configuration_Arm = 3;
    }
}
