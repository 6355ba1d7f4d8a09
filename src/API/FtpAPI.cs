using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Server.API
{
    /// <summary>
    /// FTP client of the remote file server (sizes, downloads and listings).
    /// </summary>
    public class FtpAPI
    {
        readonly NetworkCredential credentials;

        /// <summary>
        /// Creates a client that logs in with the given user and password.
        /// </summary>
        public FtpAPI(string user, string password)
        {
            credentials = new NetworkCredential(user, password);
        }

        /// <summary>
        /// Size of the remote file in bytes; 0 when it can't be had.
        /// <para>Falls back to the file's LIST line: FtpWebRequest sends SIZE without TYPE I, and some servers refuse SIZE in ASCII mode.</para>
        /// </summary>
        public int File_size(string path)
        {
            try
            {
                FtpWebRequest request = Create_request(path, WebRequestMethods.Ftp.GetFileSize);
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    if (response.ContentLength > 0)
                        return (int)response.ContentLength;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                foreach (string line in List_lines(path))
                {
                    if (Parse_listing_line(line, out string name, out bool is_folder, out long size) && !is_folder)
                        return (int)size;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Downloads the remote file into the local file.
        /// <para>binary: true for a binary transfer (software versions to burn), false for ASCII.</para>
        /// <para>size: the size from File_size, 0 when unknown; it sizes the copy buffer.</para>
        /// </summary>
        public void File_download(string remote, string local, bool binary, int size)
        {
            FtpWebRequest request = Create_request(remote, WebRequestMethods.Ftp.DownloadFile);
            request.UseBinary = binary;

            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (Stream remote_stream = response.GetResponseStream())
            using (FileStream local_stream = new FileStream(local, FileMode.Create, FileAccess.Write))
            {
                remote_stream.CopyTo(local_stream, Math.Clamp(size, 4096, 1024 * 1024));
            }
        }

        /// <summary>
        /// Every file below the folder, recursively, keyed by its path under the folder ("sub/a.png"), with its modification time.
        /// </summary>
        public Dictionary<string, DateTime> Get_all_files(string folder)
        {
            Dictionary<string, DateTime> files = new Dictionary<string, DateTime>();
            Add_files(Folder_url(folder), "", true, files);
            return files;
        }

        /// <summary>
        /// The files of one folder (not recursive), keyed by name, with their modification times.
        /// </summary>
        public Dictionary<string, DateTime> Get_files(string folder)
        {
            Dictionary<string, DateTime> files = new Dictionary<string, DateTime>();
            Add_files(Folder_url(folder), "", false, files);
            return files;
        }

        /// <summary>
        /// Adds the files of folder_url to files under prefix, and those of its subfolders when recursive.
        /// </summary>
        void Add_files(string folder_url, string prefix, bool recursive, Dictionary<string, DateTime> files)
        {
            foreach (KeyValuePair<string, bool> entry in List_folder(folder_url))
            {
                if (entry.Value)
                {
                    if (recursive)
                        Add_files(folder_url + Uri.EscapeDataString(entry.Key) + "/", prefix + entry.Key + "/", true, files);
                }
                else
                {
                    files[prefix + entry.Key] = Modification_time(folder_url + Uri.EscapeDataString(entry.Key));
                }
            }
        }

        /// <summary>
        /// Names in the folder, each with true for a folder.
        /// </summary>
        List<KeyValuePair<string, bool>> List_folder(string folder_url)
        {
            List<KeyValuePair<string, bool>> entries = new List<KeyValuePair<string, bool>>();
            foreach (string line in List_lines(folder_url))
            {
                if (Parse_listing_line(line, out string name, out bool is_folder, out long size) && name != "." && name != "..")
                    entries.Add(new KeyValuePair<string, bool>(name, is_folder));
            }
            return entries;
        }

        /// <summary>
        /// Lines of the LIST reply for the address.
        /// </summary>
        List<string> List_lines(string url)
        {
            List<string> lines = new List<string>();
            FtpWebRequest request = Create_request(url, WebRequestMethods.Ftp.ListDirectoryDetails);

            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Reads one Unix style LIST line: "-rw-r--r-- 1 user group 4000 Jan 01 12:00 name"; false when it is not one.
        /// </summary>
        static bool Parse_listing_line(string line, out string name, out bool is_folder, out long size)
        {
            name = null;
            is_folder = false;
            size = 0;

            string[] fields = line.Split((char[])null, 9, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length != 9 || (line[0] != 'd' && line[0] != '-'))
                return false;
            name = fields[8];
            is_folder = line[0] == 'd';
            long.TryParse(fields[4], out size);
            return true;
        }

        /// <summary>
        /// Modification time of a remote file (MDTM).
        /// </summary>
        DateTime Modification_time(string file_url)
        {
            FtpWebRequest request = Create_request(file_url, WebRequestMethods.Ftp.GetDateTimestamp);
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                return response.LastModified;
            }
        }

        /// <summary>
        /// The folder's address ending with "/".
        /// </summary>
        static string Folder_url(string folder)
        {
            return folder.EndsWith("/") ? folder : folder + "/";
        }

        /// <summary>
        /// A passive, binary request for the address with the given method.
        /// </summary>
        FtpWebRequest Create_request(string url, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Credentials = credentials;
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;
            return request;
        }
    }
}
