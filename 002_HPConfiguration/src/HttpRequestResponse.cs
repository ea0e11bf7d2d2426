/*
 * Performs one HTTP exchange: the constructors fix the address, the method and, for POST, a body
 * and content type. SendRequest uploads that body as UTF-8 when there is one, then reads the whole
 * response as text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace HPConfiguration
{
    /// <summary>
    /// One HTTP request: a GET, a request of another method without a body, or a POST of a body.
    /// SendRequest returns the response body; a failed request throws WebException.
    /// </summary>
    public class HttpRequestResponse
    {
        private string url;
        private string method;
        /// <summary>
        /// Stays null unless the POST constructor is used; null means no request stream is opened.
        /// </summary>
        private string body;
        private string contentType;

        public HttpRequestResponse(string url)
            : this(url, "GET") {
        }

        public HttpRequestResponse(string url, string method) {
            this.url = url;
            this.method = method;
        }

        public HttpRequestResponse(string body, string contentType, string url)
            : this(url, "POST") {
            this.body = body;
            this.contentType = contentType;
        }

        public string SendRequest() {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Sends the running user's Windows credentials if the server challenges.
            request.Credentials = CredentialCache.DefaultCredentials;
            if (body != null) {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType;
                // This is the byte count, not the character count: "é" is one character but two
                // UTF-8 bytes.
                request.ContentLength = bytes.Length;
                // The using block closes the stream, so the upload is finished before GetResponse
                // is called.
                using (Stream s = request.GetRequestStream()) {
                    s.Write(bytes, 0, bytes.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader sr = new StreamReader(response.GetResponseStream())) {
                return sr.ReadToEnd();
            }
        }
    }
}
