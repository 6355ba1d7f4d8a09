/*
 * Tests the files Manager gets from the FTP and HTTP stub servers: listing FTP folders, the
 * background download queue with the STM programmer archive, and downloading and burning robot
 * software. Downloads land under FILES_FOLDER and are checked there after the events report
 * success or failure. Each failure case points at a host other than the stub server, and the
 * download queue is emptied at the end so later tests start with nothing to download.
 */
using static GlobalVariables;
using Server.API;
using Server.Events;
using Server.Properties;
using System.IO;
using Xunit;

namespace Server.Tests
{
    [Collection("Manager")]
    public class RemoteFilesTests
    {
        const string FILES_FOLDER = "C:\\RenbeLio\\Robotools\\Project\\Files\\";
        /// <summary>
        /// The HTTP folder the update path is expected to point into and the queue downloads from.
        /// </summary>
        const string HTTP_FOLDER = "http://fileserver-a.example/rt/Files/";
        readonly ManagerFixture fixture;

        public RemoteFilesTests(ManagerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Ftp_folders_are_listed_with_their_times()
        {
            FtpAPI ftp_api = new FtpAPI("<REMOTE_SERVER_USER>", "<REMOTE_SERVER_PASSWORD>");

            // Get_all_files keys include files in subfolders with their relative path; Get_files
            // must return exactly the one archive held directly in the folder.
            Assert.Contains("Test Images/bit_test_1.png", ftp_api.Get_all_files("ftp://fileserver-a.example:2120/Files/").Keys);
            Assert.Equal(new[] { "STM Software Programmer.zip" }, ftp_api.Get_files("ftp://fileserver-a.example:2120/Files/").Keys);
            // Listing must not queue anything for download.
            Assert.Empty(Manager.Remote_server_files_to_download);
        }

        [Fact]
        public void Background_task_downloads_the_files_and_extracts_the_stm_programmer()
        {
            fixture.Connect_robot("RS");
            // Removes earlier extraction and the archive so download and extraction happen afresh.
            if (Directory.Exists("C:\\RenbeLio\\"))
                Directory.Delete("C:\\RenbeLio\\", true);
            File.Delete(FILES_FOLDER + "STM Software Programmer.zip");
            fixture.Clear_events();
            // Reset so the wait below only passes once this run has extracted the archive.
            Manager.Stm_files_exist = false;
            Manager.Remote_server_files_to_download.Add(HTTP_FOLDER + "STM Software Programmer.zip", FILES_FOLDER + "STM Software Programmer.zip");
            // Triggers the background task which, as the waits below check, reports one file to
            // download, extracts the archive within 20 s and empties the queue.
            Manager.Robot_enable_get_settings();

            fixture.Wait_for<ServerConnectionEvent>(item => item.Files_to_download == 1);
            Assert.True(ManagerFixture.Wait_until(() => Manager.Stm_files_exist, 20000));
            Assert.Empty(Manager.Remote_server_files_to_download);
            Assert.True(File.Exists("C:\\RenbeLio\\/STM Software Programmer/readme.txt"));

            // An entry on another host makes the HTTP download fail; the queue is cleared
            // afterwards so the entry does not reach later tests.
            Manager.Remote_server_files_to_download.Add("http://fileserver-b.example/rt/Files/none.png", FILES_FOLDER + "none.png");
            Manager.Robot_enable_get_settings();
            fixture.Wait_for<ServerConnectionEvent>(item => item.Message == "HTTP files download Failed", 20000);
            Manager.Remote_server_files_to_download.Clear();
        }

        /// <summary>
        /// Each row pairs a robot type with the software file the update check is expected to point
        /// to.
        /// </summary>
        [Theory]
        [InlineData("RS", "RS_3_8.bin")]
        [InlineData("RX", "RX_6_2.bin")]
        public void Robot_software_is_downloaded_and_burned(string robot_type, string file_name)
        {
            Manager.Check_network_connection();
            fixture.Connect_robot(robot_type);
            // The local copy is deleted so the burn has to download it.
            File.Delete(FILES_FOLDER + "Software Versions\\" + file_name);
            Manager.Check_for_software_update();
            Assert.Equal(HTTP_FOLDER + "Software Versions/" + file_name, Manager.Robot_info.Software_update_version_path);
            fixture.Clear_events();

            Manager.Robot_burnning(Manager.Robot_info.Robot_type, "115200");

            // The progress event shows the download starting, then the burn must succeed within 30
            // s.
            fixture.Wait_for<UpdateProgressBarEvent>(item => item.Message == "Download Burning File");
            fixture.Wait_for<BurningResponseEvent>(item => item.Success, 30000);
            // The downloaded file must match the served file in length; the relative path climbs
            // from the test binary folder to the repository's stubs.
            Assert.Equal(new FileInfo("../../../../../stubs/fileserver/rt/Files/Software Versions/" + file_name).Length, new FileInfo(FILES_FOLDER + "Software Versions\\" + file_name).Length);
            // The baud rate used is saved in the settings and offered in the baud rate list.
            Assert.Equal("115200", Settings.Default.update_version_baud_rate);
            Assert.Contains("115200", Manager.Get_Baud_rate_List());
        }

        [Fact]
        public void Burning_a_file_missing_on_the_server_fails()
        {
            fixture.Connect_robot("RC");
            File.Delete(FILES_FOLDER + "Software Versions\\missing.bin");
            Manager.Robot_info.Software_update_version_path = HTTP_FOLDER + "Software Versions/missing.bin";
            fixture.Clear_events();

            Manager.Robot_burnning(RobotType.RC_robot, "19200");

            // A file absent from the server is reported both in the progress event and in a failed
            // burn response.
            fixture.Wait_for<UpdateProgressBarEvent>(item => item.Message.StartsWith("Can't Find the file in the server"));
            fixture.Wait_for<BurningResponseEvent>(item => !item.Success && item.Message.StartsWith("Can't Find the file"), 30000);
            // No empty file is kept: the next burn downloads again
            Assert.False(File.Exists(FILES_FOLDER + "Software Versions\\missing.bin"));

            // A server that can't be reached fails the same way
            fixture.Clear_events();
            Manager.Robot_info.Software_update_version_path = "http://fileserver-b.example/rt/Files/Software Versions/missing.bin";
            Manager.Robot_burnning(RobotType.RC_robot, "19200");
            fixture.Wait_for<BurningResponseEvent>(item => !item.Success && item.Message.StartsWith("Can't Find the file"), 30000);
        }
    }
}
