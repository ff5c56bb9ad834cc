using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;

namespace Norrezo.MesaMP.Agenda
{
    /// <summary>
    /// The internal directory the server sends: &lt;agenda&gt;&lt;item numero nome foto/&gt;...
    /// with the photo in base64.
    /// </summary>
    class AgendaInterna
    {
        public struct Info
        {
            public string nome;
            public byte[] blob;
            public Image Image { get { return blob == null ? null : Image.FromStream(new MemoryStream(blob)); } }
        }

        private static readonly AgendaInterna instance = new AgendaInterna();
        public static AgendaInterna Agenda { get { return instance; } }

        private Dictionary<string, Info> itens = new Dictionary<string, Info>();

        public void Initialize(string file)
        {
            Dictionary<string, Info> l = new Dictionary<string, Info>();
            if (File.Exists(file))
            {
                XmlDocument d = new XmlDocument();
                d.Load(file);
                foreach (XmlElement e in d.DocumentElement.SelectNodes("item"))
                {
                    string foto = e.GetAttribute("foto");
                    l[e.GetAttribute("numero")] = new Info { nome = e.GetAttribute("nome"), blob = foto.Length > 0 ? Convert.FromBase64String(foto) : null };
                }
            }
            itens = l;
        }

        /// <summary>
        /// The entry of a number; its nome is null when there is none.
        /// </summary>
        public Info Locate(string numero)
        {
            Info i;
            itens.TryGetValue(numero, out i);
            return i;
        }
    }
}
