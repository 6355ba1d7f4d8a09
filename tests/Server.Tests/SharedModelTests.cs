/*
 * Covers Manager's settings, dealer info, file handling, logging and the conversion of sql result
 * tables into the global lists. The Table helper builds DataTables with the column names and types
 * that the Insert_..._to_list methods read, so those methods are fed without a database. Each test
 * then inspects the global lists or Manager's getters. Tests that touch files use fixed folders on
 * drive C that Create_local_Files makes.
 */
using static GlobalVariables;
using Server.Events;
using Server.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Server.Tests
{
    [Collection("Manager")]
    public class SharedModelTests
    {
        /// <summary>
        /// The root of the folders Create_local_Files creates; the dealer logo and the test images
        /// are expected under it.
        /// </summary>
        const string FILES_FOLDER = "C:\\RenbeLio\\Robotools\\Project\\Files\\";
        readonly ManagerFixture fixture;

        public SharedModelTests(ManagerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary> A data table with the columns given as "name:int|bit|string" and the rows given </summary>
        static DataTable Table(string columns, params object[][] rows)
        {
            DataTable table = new DataTable();
            // Each comma-separated entry must have the form name:type; any type other than int or
            // bit becomes a string column.
            foreach (string column in columns.Split(','))
            {
                string[] parts = column.Split(':');
                table.Columns.Add(parts[0], parts[1] == "int" ? typeof(int) : parts[1] == "bit" ? typeof(bool) : typeof(string));
            }
            foreach (object[] row in rows)
                table.Rows.Add(row.Select(value => value ?? DBNull.Value).ToArray());
            return table;
        }

        [Fact]
        public void Server_settings_are_saved_and_read_back()
        {
            // The ports already saved are kept and COM7 is appended, so the saved collection
            // differs from the one before.
            List<string> ports = Settings.Default.Last_used_com_ports.Cast<string>().ToList();
            ServerSettingsInfo new_settings = new ServerSettingsInfo
            {
                update_version_baud_rate = "57600",
                Last_used_com_ports = ports.Append("COM7").ToList(),
                distance_format_feet = true,
                time_format_twelve_hours = true,
                Dealer_logo_image_path = "dealer.png"
            };
            Manager.Set_server_settings(new_settings);

            // Reload drops the in-memory values and rereads the stored ones, so the checks below
            // show the settings were saved and not just assigned.
            Settings.Default.Reload();
            // Get_server_settings is expected to return the very object passed to
            // Set_server_settings.
            Assert.Same(new_settings, Manager.Get_server_settings());
            Assert.Equal("57600", Settings.Default.update_version_baud_rate);
            Assert.Equal(new_settings.Last_used_com_ports, Settings.Default.Last_used_com_ports.Cast<string>());
            Assert.True(Settings.Default.distance_format_feet && Settings.Default.time_format_twelve_hours);
            Assert.Equal("dealer.png", Settings.Default.Dealer_logo_image_path);
        }

        [Fact]
        public void Dealer_logo_is_copied_to_the_company_settings()
        {
            string logo_path = Path.GetFullPath("dealer_logo.png");
            // Three known bytes let the copied file be compared exactly.
            File.WriteAllBytes(logo_path, new byte[] { 1, 2, 3 });
            Manager.Create_local_Files();

            // Setting the logo path copies the file into the Company Settings folder under its own
            // file name, while the stored path stays the one given.
            Manager.Set_dealer_info(DealerDetails.logo_path, logo_path);

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(FILES_FOLDER + "Company Settings\\dealer_logo.png"));
            Assert.Equal(logo_path, Manager.Get_dealer_info().Dealer_logo_image_path);
        }

        [Fact]
        public void Tables_are_filled_from_the_sql_tables()
        {
            // The column names must match the ones the Insert methods read; the null cells test
            // how empty values are converted, e.g. the empty Software Test ID reads back as 0
            // below.
            Manager.Insert_input_param_table_to_list(Table("Product Family ID:int,Test ID:int,Test Name:string,Software Release ID:int,Software Test ID:int,Mainboard ID:int,API version ID:int,Input Param 1 Name:string,Input Param 1 Value:int,Input Param 2 Name:string,Input Param 2 Value:int",
                new object[] { 1, 5, "Drive", 3, null, 0, 2, "speed", 40, null, null }));
            Manager.Insert_output_param_table_to_list(Table("Product Family ID:int,Test ID:int,Test Name:string,Output Param 1 Name:string,Output Param 2 Name:string",
                new object[] { 1, 5, "Drive", "current", null }));
            // The model and debug tables are read with lower-case column names.
            Manager.Insert_model_table_to_list(Table("product family id:int,model id:int,model name:string,product line name:string", new object[] { 2, 7, "RC 300", "RC" }));
            // Mainboard Versions and ESB are comma-separated strings that become lists: "21, 22"
            // gives 21 and 22, with the space dropped.
            Manager.Insert_software_versions_table_to_list(Table("Robot Type:int,Configuration:int,Mainboard Versions:string,Software Version Path:string,Software Version Release Id:int,Software Version Test Id:int,ESB:string,Comments:string",
                new object[] { 2, 3, "21, 22", "Software Versions/RC_4_3.bin", 4, 3, "ESB-1,ESB-2", null }));
            // Robot Configuration "3,4" becomes the list 3 and 4; the bit columns left null check
            // that empty flags are accepted.
            Manager.Insert_tests_type_table_to_list(Table("Test ID:int,Test Name:string,Robot Type:int,Robot Configuration:string,Software Release ID:string,Software Test ID:string,Mainboard ID:int,API version ID:int,Button Text:string,Button Image Path:string,Show In Tests:bit,Show In Calibrations:bit,Show In Bit Tests:bit,Show In Bit Calibration:bit,Test Image Path:string,Test Message:string",
                new object[] { 100, "Drive test", 1, "3,4", "3", "7", 0, 2, "Drive", null, true, false, null, null, null, "Lift the robot" }));
            // Pass Next Command is an int and Fail Next Command a string; they come back as 2 and
            // "3", and Api Test Type "2" becomes the byte 2.
            Manager.Insert_test_commands_table_to_list(Table("Test ID:int,Command Id:int,Command Function Id:int,Command Name:string,Api Message Id:int,Api Test ID:int,Api Test Type:string,Wait For Result:bit,Parameters To Change:string,User Message:string,Image Path:string,Pass Next Command:int,Fail Next Command:string,Pass User Message:string,Pass Image Path:string,Fail User Message:string,Fail Image Path:string,Ok Button Text:string,Cancel Button Text:string,Internal Command ID:int,Internal Test ID:int,Max Communication Retry:int,Delay:int,Is Cancel Button Stop Test:bit",
                new object[] { 100, 1, 0, "Start", 11, 1, "2", true, null, "Press Ok", null, 2, "3", null, null, null, null, "Ok", "Cancel", null, null, 3, 100, true }));
            // The result row joins the command through Test Id 100 and Command Id 1; its int
            // maximum of 90 is read back as the double 90.0.
            Manager.Insert_test_results_table_to_list(Table("Test Id:int,Command Id:int,Result Name:string,Result Index:int,Min Expected Value:int,Max Expected Value:int,Analize Function:int,Sampling Time:int,Sampling Number:int,Sampling Delay:int,Sampling Timeout:int,Required Value Min:int,Required Value Max:int",
                new object[] { 100, 1, "Current", 7, 10, 90, 0, null, 5, null, null, 1, 5 }));

            // Only a name/value column pair that has a name gives an input param, so the empty
            // second pair adds none.
            Assert.Equal(new[] { "speed" }, Bit_input_params_table.Single().input_params.Select(param => param.param_name));
            Assert.Equal(0, Bit_input_params_table[0].software_test_id);
            // The empty Output Param 2 Name is left out of the names.
            Assert.Equal(new[] { "current" }, Bit_output_params_table.Single().output_param_names);
            Assert.Equal("RC 300", Robot_models_table.Single().model_name);
            Assert.Equal(new[] { 21, 22 }, Software_version_table.Single().Mainboard_versions);
            Assert.Equal(new[] { "ESB-1", "ESB-2" }, Software_version_table[0].esb);
            // The getter returns the global list itself, not a copy.
            Assert.Same(Software_version_table, Manager.Get_software_version_table());
            TestCommandType command = Tests_type_table.Single().Test_commands.Single();
            Assert.Equal(new[] { 3, 4 }, Tests_type_table[0].Robot_configuration);
            // The Ok and Cancel button texts are mapped to DialogsUserButton values.
            Assert.Equal((2, "3", DialogsUserButton.Ok, DialogsUserButton.Cancel, (byte)2), (command.Pass_next_command, command.Fail_next_command, command.Ok_button_text, command.Cancel_button_text, command.Api_test_type));
            Assert.Equal(90.0, command.Test_Results.Single().Max_expected_value);
        }

        [Fact]
        public void Debug_table_is_filtered_by_the_robot_type()
        {
            // Two rows use the connected robot's type and one another type, so the filtering shows
            // in the counts below.
            int robot_type = (int)Manager.Robot_info.Robot_type;
            Manager.Insert_debug_info_table_to_list(Table("product family id:int,Debug Type:int,Row Prefix:string,Debug Row Number:int,Debug Row Param Count:int,Debug String:string,Debug Group Name:string,Param 1:string,Param 2:string,Param 3:string",
                new object[] { robot_type, 1, "DRV", 1, 2, null, "Drive", "left", "right", null },
                new object[] { robot_type, 1, "DRV", 2, 1, null, "Drive", "speed", null, null },
                new object[] { robot_type + 10, 1, "MOW", 1, 1, null, "Mow", "blade", null, null }));

            // Only the two rows of the connected robot's type come back for debug type 1.
            Assert.Equal(2, Manager.Get_robot_gebug_setting(1).Count);
            // The expected 3 equals the param counts 2 + 1 of the two matching rows.
            Assert.Equal(3, Debug_info_Table[0].Debug_row_count);
            // No parameter is enabled until one is made visible; after that only that one is
            // returned, by name.
            Assert.Empty(Manager.Get_robot_gebug_enable_parameter(1));
            Manager.Set_robot_gebug_parameter_visibility(1, "speed", true);
            Assert.Equal("speed", Manager.Get_robot_gebug_enable_parameter(1).Single().Name);
        }

        [Fact]
        public void Bit_error_messages_are_taken_from_the_set_bits()
        {
            Manager.Insert_test_error_messages_table_to_list(Table("Product Family ID:int,Test ID:int,Error Bit Number:int,Message:string",
                new object[] { 1, 1, 0, "Left motor" }, new object[] { 1, 1, 3, "Right motor" }, new object[] { 2, 1, 1, "Other robot" }));

            // 0b1011 sets bits 0, 1 and 3: bits 0 and 3 have messages for family 1 and test 1,
            // while bit 1's row is for family 2, so two messages result, in bit order.
            Assert.Equal(new[] { "Left motor", "Right motor" }, Manager.Get_bit_error_messages(1, RobotType.RS_robot, 0b1011));
            // 0b0100 sets only bit 2, which has no row, so the list is empty.
            Assert.Empty(Manager.Get_bit_error_messages(1, RobotType.RS_robot, 0b0100));
        }

        [Fact]
        public void Log_and_exceptions_are_published_with_the_caller()
        {
            fixture.Clear_events();
            Manager.Add_data_to_log("Check", "one");
            Manager.Catch_exception(new Exception("two"));

            // A log entry is published as "title: text (caller)" with the calling method's name,
            // and an exception as "caller: message (Catch_exception)".
            fixture.Wait_for<DebugerEvent>(item => item.Message == "Check: one (Log_and_exceptions_are_published_with_the_caller)");
            fixture.Wait_for<DebugerEvent>(item => item.Message == "Log_and_exceptions_are_published_with_the_caller: two (Catch_exception)");
        }

        [Fact]
        public void Local_files_and_stm_programmer_files()
        {
            Manager.Create_local_Files();
            Assert.True(Directory.Exists(FILES_FOLDER + "Test Images\\"));

            string zip_path = Path.GetFullPath("stm_test.zip");
            // The old archive is deleted first because ZipArchiveMode.Create fails on an existing
            // file.
            File.Delete(zip_path);
            // The archive holds one entry inside a folder named STM Software Programmer, written
            // with a backslash separator.
            using (ZipArchive archive = ZipFile.Open(zip_path, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("STM Software Programmer\\tool.txt").Open()))
                    writer.Write("tool");
            string extract_path = Path.GetFullPath("stm_extract");
            // A folder left from an earlier run is removed so the single-file check counts only
            // this extraction.
            if (Directory.Exists(extract_path))
                Directory.Delete(extract_path, true);
            // Reset so the assert shows that Extract_zip_file itself set the flag.
            Manager.Stm_files_exist = false;
            Manager.Extract_zip_file(zip_path, extract_path);
            Assert.True(Manager.Stm_files_exist);
            Assert.Single(Directory.GetFiles(extract_path, "*", SearchOption.AllDirectories));

            Directory.CreateDirectory("C:\\RenbeLio\\STM Software Programmer\\");
            // With only this small file in the programmer folder, Check_for_stm_files is expected
            // to clear the flag and delete the whole folder.
            File.WriteAllText("C:\\RenbeLio\\STM Software Programmer\\" + "tool.txt", "too small");
            Manager.Check_for_stm_files();
            Assert.False(Manager.Stm_files_exist);
            Assert.False(Directory.Exists("C:\\RenbeLio\\STM Software Programmer\\"));
        }
    }
}
