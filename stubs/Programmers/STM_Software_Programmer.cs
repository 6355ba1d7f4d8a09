// Stand-in for an outside tool: the STM software programmer that burns RX robots.
// It reads the given file page by page (256 bytes a page, a few ms each); a missing or empty file fails.
using System;
using System.IO;
using System.Threading;

namespace STM_Software_Programmer
{
    /// <summary>
    /// Programs a software version file into the robot, synchronously.
    /// </summary>
    public class FormMain
    {
        const int PAGE_SIZE = 256;
        const int PAGE_TIME_MS = 5;

        /// <summary>
        /// 0 = not started, 1 = programming, 2 = done OK, 3 = failed.
        /// </summary>
        public volatile int m_result = 0;

        string[] arguments;

        /// <summary>
        /// args: the arguments, or null when they come later through Start.
        /// </summary>
        public FormMain(string[] args)
        {
            arguments = args;
        }

        /// <summary>
        /// Takes the arguments ([1] = file path, [2] = port, [5] = baud rate).
        /// <para>silent: run without a window; the stand-in never shows one.</para>
        /// </summary>
        public void Start(bool silent, string[] args)
        {
            arguments = args;
        }

        /// <summary>
        /// Programs the file args[1]: m_result = 2 when done, 3 when the file is missing, empty or unreadable.
        /// </summary>
        public void Software_version_program_start()
        {
            string file_path = arguments != null && arguments.Length > 1 ? arguments[1] : null;
            if (string.IsNullOrEmpty(file_path) || !File.Exists(file_path) || new FileInfo(file_path).Length == 0)
            {
                m_result = 3;
                return;
            }

            m_result = 1;
            try
            {
                byte[] page = new byte[PAGE_SIZE];
                using (FileStream stream = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    while (stream.Read(page, 0, PAGE_SIZE) > 0)
                        Thread.Sleep(PAGE_TIME_MS);
                }
                m_result = 2;
            }
            catch (Exception)
            {
                m_result = 3;
            }
        }
    }
}
