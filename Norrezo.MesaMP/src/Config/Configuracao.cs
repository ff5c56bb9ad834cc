/*
 * Holds the settings of data/mesamp.xml as static fields, and the SIP integration names as a
 * replaceable singleton. Profile.Path is the per-user folder under ApplicationData on which every
 * data/ path is built. Configuracao.Load sets every field and falls back to a default for each
 * missing element. Naming.Load builds a complete new Naming and swaps it in only at the end, so
 * readers of Naming.Names see either the old table or the new one.
 */
using System;
using System.IO;
using System.Xml;
using Norrezo.MesaMP.Monitoracao.Chat;

namespace Norrezo.MesaMP.Config
{
    /// <summary>
    /// The MesaMP profile folder (the one whose data/mesamp.xml the Updater reads), ending in a
    /// separator.
    /// </summary>
    public static class Profile
    {
        /// <summary>
        /// Ends in a separator, so callers can append "data/..." directly.
        /// </summary>
        public static string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MesaMP") + System.IO.Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The settings of data/mesamp.xml: one element per setting, each on its own line.
    /// </summary>
    public static class Configuracao
    {
        public static int Modelo;

        public static class Comunicacao
        {
            public static string Ramal = string.Empty;
            public static string HostMesa = "127.0.0.1";
            public static int PortMesa = 5001;
            public static bool Server, Tarifador;
            public static int PortTarifador = 5002;
            public static string HostPabx = "127.0.0.1";
            public static int PortPabx = 5003;
            /// <summary>
            /// This console's extension port. In server mode, Com32.Open uses it as the address of
            /// the activation request.
            /// </summary>
            public static int Porta;
        }

        public static class Avancadas
        {
            public static bool BuscaAgenda = true, HabAvisoRing = true, UseCC;
            public static int ModoAgendas;
        }

        public static class Chat
        {
            public static Estado Estado;
        }

        /// <summary>
        /// Reads the settings; a profile without the file gets the one shipped with the program.
        /// </summary>
        public static void Load(string file)
        {
            if (!File.Exists(file))
            {
                // On first run, the profile's folder is created before the program's copy of the
                // file is placed there.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/mesamp.xml"), file);
            }
            XmlDocument d = new XmlDocument();
            d.Load(file);
            // Looks up a child element of the root by name and returns its text, or def when the
            // element is missing.
            Func<string, string, string> v = (name, def) => {
                XmlNode n = d.DocumentElement.SelectSingleNode(name);
                return n == null ? def : n.InnerText;
            };
            // int.Parse throws on text that is not a number, so one malformed element stops Load
            // at that point.
            Modelo = int.Parse(v("Modelo", "4"));
            // For the host strings, the default is the field's current value, so a missing element
            // keeps it. The numeric settings instead fall back to fixed literals.
            Comunicacao.HostMesa = v("HostMesa", Comunicacao.HostMesa);
            Comunicacao.PortMesa = int.Parse(v("PortMesa", "5001"));
            // Only the exact lowercase text "true" gives true; "True" or "1" gives false.
            Comunicacao.Server = v("Server", "false") == "true";
            Comunicacao.Tarifador = v("Tarifador", "false") == "true";
            Comunicacao.PortTarifador = int.Parse(v("PortTarifador", "5002"));
            Comunicacao.HostPabx = v("HostPabx", Comunicacao.HostPabx);
            Comunicacao.PortPabx = int.Parse(v("PortPabx", "5003"));
            Comunicacao.Porta = int.Parse(v("Porta", "0"));
            Avancadas.BuscaAgenda = v("BuscaAgenda", "true") == "true";
            Avancadas.HabAvisoRing = v("HabAvisoRing", "true") == "true";
            Avancadas.UseCC = v("UseCC", "false") == "true";
            Avancadas.ModoAgendas = int.Parse(v("ModoAgendas", "0"));
            // The text must name an Estado member exactly, because Enum.Parse here is
            // case-sensitive and throws otherwise.
            Chat.Estado = (Estado)Enum.Parse(typeof(Estado), v("ChatEstado", "Disponivel"));
        }
    }

    /// <summary>
    /// Names the server gives to the PABX's resources (data/nams.xml): the SIP integrations.
    /// </summary>
    public class Naming
    {
        public string[] SipIntegrado;

        private static Naming names;
        /// <summary>
        /// Until Load runs, this returns an empty table made on first use.
        /// </summary>
        public static Naming Names { get { return names ?? (names = new Naming()); } }

        public Naming()
        {
            SipIntegrado = new string[Norrezo.PABX.Vals.NSipInts];
            // Every slot starts as an empty string, so an integration without a name reads as "".
            for (int i = 0; i < SipIntegrado.Length; i++) SipIntegrado[i] = string.Empty;
        }

        /// <summary>
        /// &lt;names&gt;&lt;sipint value="1"&gt;name&lt;/sipint&gt;...&lt;/names&gt;, numbered from 1.
        /// </summary>
        public static void Load(string file)
        {
            Naming n = new Naming();
            if (File.Exists(file))
            {
                XmlDocument d = new XmlDocument();
                d.Load(file);
                foreach (XmlElement e in d.DocumentElement.SelectNodes("sipint"))
                {
                    // A value of 1 maps to index 0. Values outside 1 to NSipInts are ignored, and
                    // a missing file leaves every name empty.
                    int i = int.Parse(e.GetAttribute("value")) - 1;
                    if (i >= 0 && i < n.SipIntegrado.Length) n.SipIntegrado[i] = e.InnerText;
                }
            }
            names = n;
        }
    }
}
