using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace Server.API
{
    /// <summary> Client of the ERP service that keeps the registry of robots and their mainboards. </summary>
    public static class PriorityAPI
    {
        /// <summary> Procedures that Update_priority_parameters can report to the ERP. </summary>
        public enum PriorityUpadateParamsProcedure
        {
            Mainboard_replacement
        }

        /// <summary> Fixed address of the ERP service. </summary>
        const string Erp_server_address = "http://erp.example:8090/";

        /// <summary> Marker that callers look for in a failed replacement answer. </summary>
        const string Replacement_failed_text = "Replacement procedure was: Unsuccessful";

        /// <summary> One shared HTTP client, with a short timeout so that callers are not held long. </summary>
        static readonly HttpClient Erp_client = new HttpClient()
        {
            BaseAddress = new Uri(Erp_server_address),
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary> Reports a procedure done on a robot to the ERP. </summary>
        /// <returns> For a mainboard replacement: the robot's software version parameter as a decimal uint,
        /// or a text containing "Replacement procedure was: Unsuccessful". </returns>
        public static string Update_priority_parameters(string robot_serial, int robot_type, int mainboard_version, string mainboard_serial, PriorityUpadateParamsProcedure procedure)
        {
            var values = new Dictionary<string, string>
            {
                { "robot_serial", robot_serial ?? string.Empty },
                { "robot_type", robot_type.ToString() },
                { "mainboard_serial", mainboard_serial ?? string.Empty },
                { "mainboard_version", mainboard_version.ToString() },
                { "procedure", procedure.ToString() }
            };

            string answer;
            bool success;
            string error = Post_form("mainboard_replacement", values, out answer, out success);
            if (error != null)
                return Replacement_failed_text + ". ERP service could not be reached: " + error;
            if (!success && !answer.Contains(Replacement_failed_text))
                return Replacement_failed_text + ". ERP service refused the request: " + answer;
            return answer.Trim();
        }

        /// <summary> Reports a robot's mainboard serial and version to the ERP. </summary>
        /// <returns> The ERP's answer text, or a text saying that the ERP could not be reached. </returns>
        public static string Update_priority_mainboard_version(string robot_serial, int robot_type, string mainboard_serial, int mainboard_version)
        {
            var values = new Dictionary<string, string>
            {
                { "robot_serial", robot_serial ?? string.Empty },
                { "robot_type", robot_type.ToString() },
                { "mainboard_serial", mainboard_serial ?? string.Empty },
                { "mainboard_version", mainboard_version.ToString() }
            };

            string answer;
            bool success;
            string error = Post_form("mainboard_version", values, out answer, out success);
            if (error != null)
                return "ERP update failed: ERP service could not be reached: " + error;
            return answer.Trim();
        }

        /// <summary> Posts URL-encoded form values to the ERP and reads its answer text. </summary>
        /// <returns> Null when an answer was read, else the reason it could not be. </returns>
        static string Post_form(string path, Dictionary<string, string> values, out string answer, out bool success)
        {
            answer = string.Empty;
            success = false;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, path))
                {
                    request.Content = new FormUrlEncodedContent(values);
                    using (var response = Erp_client.Send(request))
                    using (var reader = new StreamReader(response.Content.ReadAsStream()))
                    {
                        answer = reader.ReadToEnd();
                        success = response.IsSuccessStatusCode;
                    }
                }
                return null;
            }
            catch (HttpRequestException e)
            {
                return e.Message;
            }
            catch (OperationCanceledException)
            {
                return "no answer within " + Erp_client.Timeout.TotalSeconds + " seconds";
            }
            catch (IOException e)
            {
                return e.Message;
            }
        }
    }
}
