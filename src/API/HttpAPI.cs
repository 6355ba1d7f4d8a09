using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Server.API
{
    /// <summary>
    /// HTTP client of the remote file server (downloads and sizes).
    /// </summary>
    public static class HttpAPI
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Downloads the remote file into the local file with basic credentials.
        /// A file that the server does not have gives an empty local file, which callers report as not found.
        /// </summary>
        public static async Task File_download(string remote, string local, string user, string password)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, remote))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));

                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    string folder = Path.GetDirectoryName(local);
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);

                    using (Stream remote_stream = await response.Content.ReadAsStreamAsync())
                    using (FileStream local_stream = new FileStream(local, FileMode.Create, FileAccess.Write))
                    {
                        if (response.IsSuccessStatusCode)
                            await remote_stream.CopyToAsync(local_stream);
                    }
                }
            }
        }

        /// <summary>
        /// Content-Length of the remote file from a HEAD request; 0 when there is none or the status is not success.
        /// </summary>
        public static async Task<int> File_size(string remote)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, remote))
            using (HttpResponseMessage response = await client.SendAsync(request))
            {
                if (!response.IsSuccessStatusCode)
                    return 0;
                return (int)(response.Content.Headers.ContentLength ?? 0);
            }
        }
    }
}
