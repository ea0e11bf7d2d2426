using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using HPConfiguration;

namespace HPMediaSmartServer
{
    /// <summary>
    /// An add-in's Windows Installer package in the home server's add-ins folder. Its properties
    /// are read by msitools' "msiinfo export PKG Property"; the package counts as installed when
    /// its product code has a key under KeyNames.REG_UNINSTALL.
    /// </summary>
    public class MsiPackage
    {
        private Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// The folder the home server installs add-ins from.
        /// </summary>
        public static string AddInsDir
        {
            get { return @"D:\shares\Software\Add-Ins"; }
        }

        public static MsiPackage[] GetAddIns()
        {
            List<MsiPackage> packages = new List<MsiPackage>();
            foreach (string file in Directory.GetFiles(AddInsDir, "*.msi"))
            {
                packages.Add(new MsiPackage(file));
            }
            return packages.ToArray();
        }

        private MsiPackage(string file)
        {
            Process p = new Process();
            p.StartInfo.FileName = "msiinfo";
            p.StartInfo.Arguments = "export \"" + file + "\" Property";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                throw new IOException("msiinfo could not read " + file + ": " + error);
            }
            // The first three lines are the table's column names, types and name.
            string[] lines = output.Split('\n');
            for (int i = 3; i < lines.Length; i++)
            {
                string[] f = lines[i].TrimEnd('\r').Split(new char[] { '\t' }, 2);
                if (f.Length == 2)
                {
                    properties[f[0]] = f[1];
                }
            }
        }

        public Guid ProductCode
        {
            get { return new Guid(Property("ProductCode")); }
        }

        public string Name
        {
            get { return Property("ProductName"); }
        }

        public string Description
        {
            get { return Property("ARPCOMMENTS"); }
        }

        public bool IsInstalled
        {
            get { return RegistryHelper.KeyExists(KeyNames.REG_UNINSTALL + @"\" + ProductCode.ToString("B").ToUpper()); }
        }

        private string Property(string name)
        {
            string value;
            return properties.TryGetValue(name, out value) ? value : string.Empty;
        }
    }
}
