/*
 * Reads an XML settings file into a host address, a port and a server flag, which are exposed
 * through read-only properties.
 */
using System.Xml;
using System.IO;

namespace Updater
{
    internal class ConfigReader
    {
        public ConfigReader() {
            // Only this constructor sets a language; the file-based one leaves it at the enum's
            // default value.
            lang = Languages.eng;
        }

        public ConfigReader(string file) {
            Parse(file);
        }

        internal void Parse(string file) {
            // FileShare.None stops other opens of the file while it is being read.
            using (XmlTextReader r = new XmlTextReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))) {
                // With no resolver, external entities are not fetched.
                r.XmlResolver = null;
                while (r.Read()) {
                    if (r.NodeType == XmlNodeType.Element) {
                        // A repeated element overwrites the earlier value, and int.Parse throws on
                        // a non-numeric port. Server is true only for exactly "true", so "True"
                        // gives false.
                        if (r.Name == "HostMesa")
                            address = r.ReadInnerXml();                       
                        else if (r.Name == "PortMesa")
                            port = int.Parse(r.ReadInnerXml());
                        else if (r.Name == "Server")
                            server = (r.ReadInnerXml() == "true");
                    }
                }
            }
        }

        internal string Address {
            get { return address; }
        }
        internal int Port {
            get { return port; }
        }
        internal bool Server {
            get { return server; }
        }
        internal Languages Language {
            get { return lang; }
        }

        private string address;
        private int port;
        private bool server;
        private Languages lang;
    }
}
