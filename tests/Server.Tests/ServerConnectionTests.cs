/*
 * Checks Manager's network health check and its software-update lookup against the http and sql
 * servers the shared fixture runs. Check_network_connection returns a report with one line per
 * service and fills the global tables that the update lookup and later tests read. Tests that
 * break this state put it back: the failing-server test restarts the servers and rechecks in
 * finally, and the update test restores the saved table. The update test goes through robots of
 * several types and releases, then through explicit ESB strings with no robot connected.
 */
using static GlobalVariables;
using Server.Events;
using Server.Properties;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Server.Tests
{
    [Collection("Manager")]
    public class ServerConnectionTests
    {
        readonly ManagerFixture fixture;

        public ServerConnectionTests(ManagerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Network_check_loads_the_tables_from_the_servers()
        {
            fixture.Clear_events();
            // Emptying the table first proves the check itself reloads it; the event check below
            // compares against this global by reference.
            Software_version_table = new List<SoftwareVerions>();

            string report = Manager.Check_network_connection();

            // Newlines are turned into '|' so the whole report, trailing line break included, is
            // compared as one string.
            Assert.Equal("Internet Connection OK|Remote Server Http Connection OK|Remote Server ftp Connection OK|SQL Connection OK|", report.Replace(System.Environment.NewLine, "|"));
            Assert.True(new[] { Bit_input_params_table.Count, Bit_output_params_table.Count, Bit_test_error_messages_table.Count, Robot_models_table.Count, Software_version_table.Count, Tests_type_table.Count, Debug_info_Table.Count }.All(count => count > 0));
            Assert.NotEmpty(Tests_type_table[0].Test_commands.SelectMany(command => command.Test_Results));
            // `==` on the table is reference equality: the event must carry the same list object
            // the check stored in the global.
            fixture.Wait_for<ServerConnectionEvent>(item => item.Sql_connection == true && item.Software_version_table == Software_version_table && item.Health_check == report);
            fixture.Wait_for<UserNotificationEvent>();
        }

        [Fact]
        public void Network_check_reports_the_servers_that_fail()
        {
            try
            {
                fixture.Stop("http");
                // Restarting the sql server with another password makes the login fail while the
                // server still answers.
                fixture.Start("sql", "/usr/bin/python3", "stubs/SqlServer/tds_server.py --quiet --password other");
                // A short pause lets the restarted processes accept connections before the check
                // runs.
                System.Threading.Thread.Sleep(500);
                Software_version_table = new List<SoftwareVerions>();

                string report = Manager.Check_network_connection();

                Assert.Contains("Remote server http connection error", report);
                Assert.Contains("SQL connection error", report);
                Assert.False(Manager.Sql_connection);
                // A failed sql connection leaves the emptied table empty.
                Assert.Empty(Software_version_table);
            }
            finally
            {
                // Both servers are restarted with their usual arguments and the check rerun, so
                // the global tables are filled again for the tests that follow.
                fixture.Start("http", "/usr/bin/python3", "-m http.server 80 --directory stubs/fileserver");
                fixture.Start("sql", "/usr/bin/python3", "stubs/SqlServer/tds_server.py --quiet");
                System.Threading.Thread.Sleep(500);
                Manager.Check_network_connection();
            }
        }

        [Fact]
        public void Background_task_checks_the_servers_after_the_start()
        {
            // Startup_events holds what was published while the fixture started, so these checks
            // cover the background check that ran without any test calling it.
            Assert.Contains(fixture.Startup_events, item => item is ServerConnectionEvent server && server.Sql_connection == true && server.Tests_type_table.Count > 0);
            Assert.Contains(fixture.Startup_events, item => item is RemoteAccessEvent remote && !remote.Connected && remote.Station_name == Settings.Default.Remote_access_staion_name);
        }

        [Fact]
        public void Software_update_is_found_by_release_mainboard_version_and_esb()
        {
            Manager.Check_network_connection();
            fixture.Connect_robot("RS");
            fixture.Clear_events();
            Manager.Check_for_software_update();
            fixture.Wait_for<SoftwareUpdatesEvent>(item => item.Have_update && item.Version == "3.8" && item.Error_message == "");
            // For the connected RS robot, Check_robot_validation is expected to accept the first
            // two argument sets and reject the third.
            Assert.True(Manager.Check_robot_validation(new List<int> { 1, 3 }));
            Assert.True(Manager.Check_robot_validation(null, 3, 7));
            Assert.False(Manager.Check_robot_validation(null, 3, 8, 5));

            // An older release than the table's: the newest one of the robot type is offered
            fixture.Connect_robot("RS", "--release 2");
            fixture.Clear_events();
            Manager.Check_for_software_update();
            fixture.Wait_for<SoftwareUpdatesEvent>(item => item.Have_update && item.Version == "3.8");

            fixture.Connect_robot("RC");
            // The RC robot reports configuration 3; its update offer of 4.3 must also carry a
            // message containing the given text.
            Assert.Equal(3, Manager.Get_robot_configuration());
            Manager.Check_for_software_update();
            fixture.Wait_for<SoftwareUpdatesEvent>(item => item.Have_update && item.Version == "4.3" && item.Error_message.Contains("RC-000123"));

            fixture.Clear_events();
            fixture.Stop("robot");
            // Stopping the robot process must publish a change to no robot, so the ESB lookups
            // below run with no robot connected.
            fixture.Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == RobotType.None);
            Manager.Check_for_software_update("ESB-RS-01");
            fixture.Wait_for<SoftwareUpdatesEvent>(item => item.Have_update && item.Version == "3.8");
            Manager.Check_for_software_update("ESB-NONE");
            // An ESB that matches no table row fails the check instead of offering an update.
            fixture.Wait_for<SoftwareUpdatesEvent>(item => item.Check_Fail && item.Error_message == "Invalid ESB");

            List<SoftwareVerions> table = Software_version_table;
            // With the table emptied, the lookup fails as if no database were reachable; the saved
            // table is put back as soon as the call returns, ahead of the wait.
            Software_version_table = new List<SoftwareVerions>();
            Manager.Check_for_software_update("ESB-RS-01");
            Software_version_table = table;
            fixture.Wait_for<SoftwareUpdatesEvent>(item => item.Check_Fail && item.Error_message == "there is no Connection to the sql server or local DB");
        }
    }
}
