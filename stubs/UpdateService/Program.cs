// Stand-in for the update web service (the server behind HPConfiguration.URLs): an HTTP server
// bound to the loopback address that answers the settings (get and set), the catalog (packages
// computed from a folder of files), the status, update file downloads, cancelupdate, the DELETE
// of the .notify flag, the interval notice and the user report.
// Usage: UpdateService.exe PORT PACKAGES_DIR [DATA_DIR]   (DATA_DIR defaults to PACKAGES_DIR/.data)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace UpdateService
{
    public class UpdateServiceHost
    {
        private HttpListener listener = new HttpListener();
        private string packages, data;
        private string status = "IDLE", message = "No update in progress";
        private object sync = new object();

        public UpdateServiceHost(int port, string packages, string data)
        {
            this.packages = Path.GetFullPath(packages);
            this.data = Path.GetFullPath(data);
            Directory.CreateDirectory(this.data);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        /// <summary>The flag file an interval notice leaves when updates are waiting.</summary>
        public string NotifyFile { get { return Path.Combine(data, ".notify"); } }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string lower = path.ToLowerInvariant();
            try
            {
                lock (sync)
                {
                    File.AppendAllText(Path.Combine(data, "requests.log"), req.HttpMethod + " " + req.Url.PathAndQuery + "\n");
                    if (lower.Contains("/updatefile/"))
                        SendFile(ctx, Path.Combine(packages, Path.GetFileName(Uri.UnescapeDataString(path))));
                    else if (lower.EndsWith("/updatefile"))
                        SendFile(ctx, NotifiedPackage());
                    else if (lower.EndsWith("/cancelupdate"))
                    {
                        SetStatus("IDLE", "Update cancelled");
                        SendXml(ctx, StatusXml());
                    }
                    else if (lower.EndsWith("/.notify"))
                    {
                        if (req.HttpMethod == "DELETE")
                        {
                            File.Delete(NotifyFile);
                            SetStatus("IDLE", "Update installing");
                            SaveSettings(Setting("current", Convert.ToString((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds)));
                        }
                        SendXml(ctx, StatusXml());
                    }
                    else if (lower.EndsWith("/settings"))
                    {
                        if (req.HttpMethod == "POST" || req.HttpMethod == "PUT")
                            SaveSettings(ReadSettings(new StreamReader(req.InputStream).ReadToEnd()));
                        SendXml(ctx, SettingsXml());
                    }
                    else if (lower.Contains("status"))
                        SendXml(ctx, StatusXml());
                    else if (lower.Contains("notice") || lower.Contains("interval"))
                    {
                        IntervalNotice();
                        SendXml(ctx, StatusXml());
                    }
                    else if (lower.Contains("user"))
                    {
                        File.WriteAllText(Path.Combine(data, "users.txt"), req.Url.Query.TrimStart('?').Replace("&", "\n") + "\n");
                        SendXml(ctx, StatusXml());
                    }
                    else if (lower.Contains("catalog"))
                    {
                        string[] files = PackageFiles();
                        SetStatus("CHECKED", "Found " + files.Length + " update(s)");
                        SendXml(ctx, CatalogXml(files));
                    }
                    else
                        Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
            }
            catch (Exception e)
            {
                try { Send(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); }
                catch (Exception) { }
            }
        }

        private void SetStatus(string s, string m)
        {
            status = s;
            message = m;
        }

        private string[] PackageFiles()
        {
            if (!Directory.Exists(packages))
                return new string[0];
            List<string> files = new List<string>();
            foreach (string f in Directory.GetFiles(packages))
                if (!Path.GetFileName(f).StartsWith("."))
                    files.Add(f);
            files.Sort(StringComparer.Ordinal);
            return files.ToArray();
        }

        /// <summary>The package named in the .notify flag, else the first package, else null.</summary>
        private string NotifiedPackage()
        {
            if (File.Exists(NotifyFile))
                return Path.Combine(packages, File.ReadAllText(NotifyFile).Trim());
            string[] files = PackageFiles();
            return files.Length > 0 ? files[0] : null;
        }

        /// <summary>Checks the packages: when there are any, the .notify flag names the first.</summary>
        private void IntervalNotice()
        {
            string[] files = PackageFiles();
            if (files.Length == 0)
            {
                SetStatus("IDLE", "No updates are available");
                return;
            }
            File.WriteAllText(NotifyFile, Path.GetFileName(files[0]));
            SetStatus("CHECKED", "Issued notify for " + files[0]);
        }

        private string CatalogXml(string[] files)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true });
            w.WriteStartElement("catalog");
            foreach (string f in files)
            {
                FileInfo fi = new FileInfo(f);
                w.WriteStartElement("package");
                w.WriteElementString("title", Path.GetFileNameWithoutExtension(f));
                w.WriteElementString("filename", "updatefile/" + fi.Name);
                w.WriteElementString("description", "Software update " + fi.Name + " of " + fi.LastWriteTimeUtc.ToString("yyyy-MM-dd"));
                w.WriteElementString("size", ((fi.Length + 1023) / 1024) + " KB");
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.Close();
            return sb.ToString();
        }

        private string StatusXml()
        {
            return "<update><status>" + status + "</status><message>" + System.Security.SecurityElement.Escape(message) + "</message></update>";
        }

        private string SettingsFile { get { return Path.Combine(data, "settings.xml"); } }

        private static Dictionary<string, string> Setting(string name, string value)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d[name] = value;
            return d;
        }

        /// <summary>The elements of a settings document by local name.</summary>
        private static Dictionary<string, string> ReadSettings(string xml)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                if (n.NodeType == XmlNodeType.Element)
                    d[n.LocalName] = n.InnerText;
            return d;
        }

        private Dictionary<string, string> LoadSettings()
        {
            if (File.Exists(SettingsFile))
                return ReadSettings(File.ReadAllText(SettingsFile));
            Dictionary<string, string> d = new Dictionary<string, string>();
            d["ndays"] = "1d";
            d["never"] = "false";
            d["notify"] = "true";
            return d;
        }

        /// <summary>Stores the given values over the stored ones.</summary>
        private void SaveSettings(Dictionary<string, string> values)
        {
            Dictionary<string, string> d = LoadSettings();
            foreach (KeyValuePair<string, string> kv in values)
                d[kv.Key] = kv.Value;
            StringBuilder sb = new StringBuilder();
            XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true });
            w.WriteStartElement("mediasmart-settings");
            foreach (KeyValuePair<string, string> kv in d)
                w.WriteElementString(kv.Key, kv.Value);
            w.WriteEndElement();
            w.Close();
            File.WriteAllText(SettingsFile, sb.ToString());
        }

        private string SettingsXml()
        {
            SaveSettings(new Dictionary<string, string>());
            return File.ReadAllText(SettingsFile);
        }

        private static void SendXml(HttpListenerContext ctx, string xml)
        {
            Send(ctx, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(xml));
        }

        private static void SendFile(HttpListenerContext ctx, string file)
        {
            if (file == null || !File.Exists(file))
            {
                Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                return;
            }
            ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");
            Send(ctx, 200, "application/octet-stream", File.ReadAllBytes(file));
        }

        private static void Send(HttpListenerContext ctx, int code, string type, byte[] body)
        {
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: UpdateService.exe PORT PACKAGES_DIR [DATA_DIR]");
                return 2;
            }
            UpdateServiceHost host = new UpdateServiceHost(int.Parse(args[0]), args[1],
                args.Length > 2 ? args[2] : Path.Combine(args[1], ".data"));
            host.Start();
            Console.WriteLine("Update service stand-in on http://127.0.0.1:" + args[0] + "/ serving " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
