// Stand-in for the Pantheon.Software.Networking library: web requests that share a cookie
// container, and a file downloader doing a real HTTP download with progress, status and
// completion events, and cancel. Only the members the update wizard uses; written from its
// callers.
using System;
using System.IO;
using System.Net;

namespace Pantheon.Software.Networking
{
    public class HttpBase
    {
        /// <summary>An HTTP request for the url that carries the given cookies.</summary>
        public WebRequest CreateWebRequest(string url, bool keepAlive, bool allowAutoRedirect, CookieContainer cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.KeepAlive = keepAlive;
            request.AllowAutoRedirect = allowAutoRedirect;
            request.CookieContainer = cookies;
            return request;
        }
    }

    public class FileDownloadProgressChangedEventArgs : EventArgs
    {
        public FileDownloadProgressChangedEventArgs(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytes;
        }

        public long BytesReceived { get; private set; }
        public long TotalBytesToReceive { get; private set; }
        /// <summary>0..100, or 0 while the length is unknown.</summary>
        public int ProgressPercentage
        {
            get { return TotalBytesToReceive > 0 ? (int)(BytesReceived * 100 / TotalBytesToReceive) : 0; }
        }
    }

    public class FileDownloadStatusChangedEventArgs : EventArgs
    {
        public FileDownloadStatusChangedEventArgs(string message) { Message = message; }
        public string Message { get; private set; }
    }

    public class FileDownloadCompletedEventArgs : EventArgs
    {
        public FileDownloadCompletedEventArgs(string filename) { Filename = filename; }
        /// <summary>The downloaded file, or null when the download was cancelled.</summary>
        public string Filename { get; private set; }
    }

    public class FileDownloader : HttpBase
    {
        public const string CancelledMessage = "Download cancelled.";

        public event EventHandler<FileDownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<FileDownloadStatusChangedEventArgs> DownloadStatusChanged;
        public event EventHandler<FileDownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>Set from any thread to stop a running download.</summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// Downloads url into folder (the temp folder when none is given), named from the
        /// response's Content-Disposition or else the url's last segment. HTTP errors are thrown
        /// as WebException; a cancelled download leaves no file.
        /// </summary>
        public void Download(string url, string folder, CookieContainer cookies)
        {
            if (string.IsNullOrEmpty(folder))
                folder = Path.GetTempPath();
            Status("Connecting to " + new Uri(url).Authority);
            using (WebResponse response = CreateWebRequest(url, true, true, cookies).GetResponse())
            {
                string name = null;
                string disposition = response.Headers["Content-Disposition"];
                int idx = disposition == null ? -1 : disposition.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                    name = disposition.Substring(idx + 9).Trim('"', ' ', ';');
                if (string.IsNullOrEmpty(name))
                    name = Uri.UnescapeDataString(response.ResponseUri.Segments[response.ResponseUri.Segments.Length - 1]);
                string file = Path.Combine(folder, Path.GetFileName(name));
                long total = response.ContentLength, received = 0;
                Status("Downloading " + Path.GetFileName(file));
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(file))
                {
                    byte[] buffer = new byte[16384];
                    int n;
                    while (!Cancel && (n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        received += n;
                        if (DownloadProgressChanged != null)
                            DownloadProgressChanged(this, new FileDownloadProgressChangedEventArgs(received, total));
                    }
                }
                if (Cancel)
                {
                    File.Delete(file);
                    Status(CancelledMessage);
                    file = null;
                }
                else
                    Status("Download complete");
                if (DownloadCompleted != null)
                    DownloadCompleted(this, new FileDownloadCompletedEventArgs(file));
            }
        }

        private void Status(string message)
        {
            if (DownloadStatusChanged != null)
                DownloadStatusChanged(this, new FileDownloadStatusChangedEventArgs(message));
        }
    }
}
