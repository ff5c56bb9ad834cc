/*
 * Keeps a phone book as an XML document in memory and writes the whole document back to one file
 * after every add, change or removal. Create must run first. It loads the file, or builds an empty
 * root when there is no file. Every query and edit reads doc, so calling them before Create or
 * after Destroy throws NullReferenceException. Entries are found by their key attribute, and a new
 * key is one above the highest key present.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Norrezo.Agenda
{
    /// <summary>
    /// The phone book kept in an XML file: &lt;agenda&gt;&lt;item key nome numero/&gt;...&lt;/agenda&gt;.
    /// Every change is saved to the file at once.
    /// </summary>
    public class AgendaDB : IAgenda, IAgendaDB
    {
        private readonly string file;
        /// <summary>
        /// Null until Create runs, and null again after Destroy; IsCreated reports exactly this.
        /// </summary>
        private XmlDocument doc;

        public AgendaDB(string file)
        {
            this.file = file;
        }

        public bool IsCreated
        {
            get { return doc != null; }
        }

        /// <summary>
        /// Loads the file, or starts an empty phone book when there is none.
        /// </summary>
        public void Create()
        {
            // Loading into a local first means doc keeps its old value when Load throws on an
            // unreadable file.
            XmlDocument d = new XmlDocument();
            if (File.Exists(file))
                d.Load(file);
            else
                d.AppendChild(d.CreateElement("agenda"));
            doc = d;
        }

        public void Destroy()
        {
            doc = null;
        }

        public string Find(string numero)
        {
            foreach (XmlElement e in doc.DocumentElement.ChildNodes)
                if (e.GetAttribute("numero") == numero)
                    return e.GetAttribute("nome");
            // When nothing matches, the result is an empty string, not null.
            return "";
        }

        public IEnumerable<string[]> Items(string filter)
        {
            List<string[]> l = new List<string[]>();
            foreach (XmlElement e in doc.DocumentElement.ChildNodes)
            {
                string nome = e.GetAttribute("nome"), numero = e.GetAttribute("numero");
                // This is a case-sensitive substring match on the name or the number, so an empty
                // filter matches every entry; each row holds key, name, number.
                if (nome.Contains(filter) || numero.Contains(filter))
                    l.Add(new string[] { e.GetAttribute("key"), nome, numero });
            }
            return l;
        }

        public void AddItem(string nome, string numero)
        {
            // An empty book leaves key at 0, so the first entry gets 1, and keys 1 and 4 give 5.
            // Removing the highest key lets the next add reuse it.
            int key = 0;
            foreach (XmlElement e in doc.DocumentElement.ChildNodes)
                key = System.Math.Max(key, int.Parse(e.GetAttribute("key")));
            XmlElement n = doc.CreateElement("item");
            n.SetAttribute("key", (key + 1).ToString());
            doc.DocumentElement.AppendChild(n);
            Set(n, nome, numero);
        }

        public void ChangeItem(int key, string nome, string numero)
        {
            // An unknown key changes nothing and saves nothing.
            XmlElement e = Item(key);
            if (e != null)
                Set(e, nome, numero);
        }

        public void RemoveItem(int key)
        {
            XmlElement e = Item(key);
            if (e != null)
            {
                doc.DocumentElement.RemoveChild(e);
                Save();
            }
        }

        private XmlElement Item(int key)
        {
            // Because key is an int, the XPath literal needs no escaping; only direct item
            // children are searched.
            return doc.DocumentElement.SelectSingleNode("item[@key='" + key + "']") as XmlElement;
        }

        private void Set(XmlElement e, string nome, string numero)
        {
            e.SetAttribute("nome", nome);
            e.SetAttribute("numero", numero);
            Save();
        }

        private void Save()
        {
            // The folder is created first, so a path such as data/A01.xml works before data
            // exists; CreateDirectory does nothing when the folder is already there.
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            doc.Save(file);
        }
    }
}
