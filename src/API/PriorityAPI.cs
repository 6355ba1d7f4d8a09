using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace Server.API
{
    /// <summary> Client of the ERP service that keeps the registry of robots and their mainboards </summary>
    public static class PriorityAPI
    {
        /// <summary> Procedures that Update_priority_parameters can report to the ERP </summary>
        public enum PriorityUpadateParamsProcedure
        {
            Mainboard_replacement
        }

        const string ERP_SERVER_ADDRESS = "http://erp.example:8090/";
        const string REPLACEMENT_FAILED_TEXT = "Replacement procedure was: Unsuccessful";

        static readonly HttpClient erp_client = new HttpClient { BaseAddress = new Uri(ERP_SERVER_ADDRESS), Timeout = TimeSpan.FromSeconds(10) };

        /// <summary> Reports a procedure done on a robot to the ERP </summary>
        /// <returns> For a mainboard replacement: the robot's software version parameter as a decimal uint,
        /// or a text containing "Replacement procedure was: Unsuccessful" </returns>
        public static string Update_priority_parameters(string robot_serial, int robot_type, int mainboard_version, string mainboard_serial, PriorityUpadateParamsProcedure procedure)
        {
            try
            {
                return Post_form("mainboard_replacement", robot_serial, robot_type, mainboard_serial, mainboard_version, procedure.ToString());
            }
            catch (Exception ex)
            {
                return REPLACEMENT_FAILED_TEXT + ". ERP service could not be reached: " + ex.Message;
            }
        }

        /// <summary> Reports a robot's mainboard serial and version to the ERP </summary>
        /// <returns> The ERP's answer text, or a text saying that the ERP could not be reached </returns>
        public static string Update_priority_mainboard_version(string robot_serial, int robot_type, string mainboard_serial, int mainboard_version)
        {
            try
            {
                return Post_form("mainboard_version", robot_serial, robot_type, mainboard_serial, mainboard_version, null);
            }
            catch (Exception ex)
            {
                return "ERP update failed: ERP service could not be reached: " + ex.Message;
            }
        }

        /// <summary> Posts the robot's values to the ERP and reads its answer text </summary>
        static string Post_form(string path, string robot_serial, int robot_type, string mainboard_serial, int mainboard_version, string procedure)
        {
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "robot_serial", robot_serial ?? string.Empty },
                { "robot_type", robot_type.ToString() },
                { "mainboard_serial", mainboard_serial ?? string.Empty },
                { "mainboard_version", mainboard_version.ToString() },
                { "procedure", procedure ?? string.Empty }
            };
            using (HttpResponseMessage response = erp_client.Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(values) }))
            using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
            {
                return reader.ReadToEnd().Trim();
            }
        }
    }
}
