// Stand-in for the dynamic DNS provider's server, which is a licence server: it answers every
// request (key check or address update) on the address given, e.g. http://127.0.0.1:8245/, with
// 403 and a refusal. It holds no keys and never lets a key pass. Each request is written to stdout.
using System;
using System.Net;
using System.Text;

namespace DDNSProvider
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8245/");
            listener.Start();
            Console.WriteLine("listening on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);
                byte[] body = Encoding.UTF8.GetBytes("REFUSED: the key is not valid for this domain");
                context.Response.StatusCode = 403;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
