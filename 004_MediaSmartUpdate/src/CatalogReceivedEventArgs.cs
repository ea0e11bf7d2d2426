/*
 * The constructor parses the catalog XML and turns each package element into a Package holding
 * four strings. A missing child element gives "". Malformed XML makes LoadXml throw, and no object
 * is created. Size stays as text.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MediaSmartUpdate
{
    /// <summary>
    /// The catalog the update service returns: a package element for each available update,
    /// holding its title, filename, description and size.
    /// </summary>
    public class CatalogReceivedEventArgs : EventArgs
    {
        public class Package
        {
            private string title, filename, description, size;

            public Package(string title, string filename, string description, string size)
            {
                this.title = title;
                this.filename = filename;
                this.description = description;
                this.size = size;
            }

            public string Title { get { return title; } }
            public string Filename { get { return filename; } }
            public string Description { get { return description; } }
            public string Size { get { return size; } }
        }

        private List<Package> packages = new List<Package>();

        public CatalogReceivedEventArgs(string catalog)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(catalog);
            // "//" finds package elements at any depth. local-name() ignores namespaces, so the
            // catalog matches with or without one.
            foreach (XmlNode p in doc.SelectNodes("//*[local-name()='package']"))
            {
                packages.Add(new Package(Value(p, "title"), Value(p, "filename"), Value(p, "description"), Value(p, "size")));
            }
        }

        public List<Package> Packages
        {
            // Returns the list itself, not a copy.
            get { return packages; }
        }

        private static string Value(XmlNode package, string name)
        {
            // Looks only at direct children and takes the first match.
            XmlNode n = package.SelectSingleNode("*[local-name()='" + name + "']");
            return n == null ? "" : n.InnerText;
        }
    }

    public delegate void CatalogReceivedEventHandler(object sender, CatalogReceivedEventArgs e);
}
