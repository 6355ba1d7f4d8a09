// Stand-in for an outside tool: the software version programmer that burns RS and RC robots.
// It "sends" the given file page by page (256 bytes a page, a few ms each) and reports pages and
// a checksum computed from the file; a missing or empty file fails.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SW_Version_Programmer
{
    /// <summary>
    /// Programs a software version file into the robot in the background.
    /// </summary>
    public class FormMain
    {
        const int PAGE_SIZE = 256;
        const int PAGE_TIME_MS = 5;

        /// <summary>
        /// 0 = not started, 1 = programming in progress, 2 = done OK, any other value = failed.
        /// </summary>
        public volatile int m_result = 0;

        /// <summary>
        /// Progress or failure text, "" when there is nothing to say.
        /// </summary>
        public volatile string user_info_str = "";

        readonly string file_path;
        readonly string port;
        readonly string baud_rate;
        volatile uint received_pages = 0;
        uint total_pages = 0;

        /// <summary>
        /// args: [1] = file path, [2] = port, [5] = baud rate.
        /// </summary>
        public FormMain(string[] args)
        {
            file_path = Arg(args, 1);
            port = Arg(args, 2);
            baud_rate = Arg(args, 5);
        }

        /// <summary>
        /// Starts programming in the background (m_result = 1), or fails at once when the file is missing or empty.
        /// </summary>
        public void Start_programming()
        {
            if (string.IsNullOrEmpty(file_path) || !File.Exists(file_path))
            {
                Fail("File not found: " + file_path);
                return;
            }

            long length = new FileInfo(file_path).Length;
            if (length == 0)
            {
                Fail("File is empty: " + file_path);
                return;
            }

            total_pages = (uint)((length + PAGE_SIZE - 1) / PAGE_SIZE);
            received_pages = 0;
            user_info_str = "";
            m_result = 1;
            Task.Run(() => Program_pages());
        }

        /// <summary>
        /// Pages sent so far.
        /// </summary>
        public uint Get_received_pages_number()
        {
            return received_pages;
        }

        /// <summary>
        /// Pages in the file (size / 256 rounded up).
        /// </summary>
        public uint Get_total_pages_number()
        {
            return total_pages;
        }

        /// <summary>
        /// Reads the file page by page, sums its bytes and sets m_result = 2 when done.
        /// </summary>
        void Program_pages()
        {
            try
            {
                uint checksum = 0;
                byte[] page = new byte[PAGE_SIZE];

                using (FileStream stream = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    int count;
                    while ((count = stream.Read(page, 0, PAGE_SIZE)) > 0)
                    {
                        for (int index = 0; index < count; index++)
                            checksum += page[index];

                        Thread.Sleep(PAGE_TIME_MS);
                        received_pages++;
                        user_info_str = "Page " + received_pages + " of " + total_pages + " sent to " + port;
                    }
                }

                user_info_str = "Programmed " + total_pages + " pages on " + port + " at " + baud_rate + " baud, checksum 0x" + checksum.ToString("X8");
                m_result = 2;
            }
            catch (Exception ex)
            {
                Fail("Programming failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the failure result and its text.
        /// </summary>
        void Fail(string message)
        {
            user_info_str = message;
            m_result = 3;
        }

        /// <summary>
        /// The argument at index, null when absent.
        /// </summary>
        static string Arg(string[] args, int index)
        {
            return args != null && args.Length > index ? args[index] : null;
        }
    }
}
