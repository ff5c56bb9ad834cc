/*
 * Keeps one shared address-book backend and looks up contact names for phone numbers. Initialize
 * builds the backend: either an XML-file database in the profile's data folder or one made by
 * Platform, and it only does so when the search option is on or the call forces it. The database
 * and Outlook members cast that backend to the matching interface and pass each call on to it.
 * Locate asks the backend first and then falls back to the PABX EEPROM address books. That
 * fallback tries exact matches before last-8-character matches, and this station's own book before
 * the global one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;
using Config = Norrezo.MesaMP.Config;
using Eep = Norrezo.MesaMP.Eeprom;

using A = Norrezo.Agenda;

namespace Norrezo.MesaMP.Agenda
{
    class AgendaExterna
    {
        /// <summary>
        /// Created when the type is loaded; callers always reach it through the Agenda property.
        /// </summary>
        private static AgendaExterna instance = new AgendaExterna();
        public static AgendaExterna Agenda { get { return instance; } }

        /// <summary>
        /// Null until Initialize creates a backend, and set back to null by forceDestroy.
        /// </summary>
        A.IAgenda ag;

        public void Initialize() { Initialize(false); }
        /// <summary>
        /// An existing, created backend is kept, so repeated calls are cheap. Any exception from
        /// construction or Create is swallowed, which can leave ag null or set but not created.
        /// </summary>
        public void Initialize(bool force)
        {
            if(ag == null || !ag.IsCreated)
            {
                // force skips the configuration check, so callers can load the address book even
                // when the search option is off.
                if(force || Config.Configuracao.Avancadas.BuscaAgenda)
                {
                    try
                    {
                        if (IsBasic)
                        {
                            ag = new A.AgendaDB(Config.Profile.Path + "data/A01.xml");
                        }
                        else
                        {
                            ag = Platform.CreateAgenda(Config.Configuracao.Avancadas.UseCC);
                        }
                        ag.Create();
                    }
                    catch { }
                }
            }
        }

        public bool IsBasic
        {
            get
            {
                // Linux always takes the XML-file path; other platforms take it only when
                // ModoAgendas is 0.
                return Platform.IsLinux || Config.Configuracao.Avancadas.ModoAgendas == 0;
            }
        }

        /// <summary>
        /// While the search option stays on, the backend stays alive for later lookups; only when
        /// the option is off is it destroyed.
        /// </summary>
        public void Release()
        {
            if(!Config.Configuracao.Avancadas.BuscaAgenda)
            {
                forceDestroy();
            }
        }

        public void forceDestroy()
        {
            if(ag != null && ag.IsCreated)
            {
                ag.Destroy();
                ag = null;
            }
        }

        #region Database Interface
        /// <summary>
        /// Gives null rather than an empty sequence when the backend was not created.
        /// </summary>
        public IEnumerable<string[]> Items(string filter)
        {
            if(ag.IsCreated)
            {
                return (ag as A.IAgendaDB).Items(filter);
            }
            return null;
        }

        /// <summary>
        /// Outlook errors are swallowed and give null, the same result as an uncreated backend.
        /// </summary>
        public IEnumerable<A.OutlookItem> OutlookItems(string filter)
        {
            if(ag.IsCreated)
            {
                try
                {
                    return (ag as A.IAgendaOutlook).OutlookItems(filter);
                }
                catch { }
            }
            return null;
        }

        public void Insert(string nome, string numero)
        {
            // If the name or the number is empty, the call is ignored without any error.
            if(!nome.Equals(String.Empty) && !numero.Equals(String.Empty))
            {
                (ag as A.IAgendaDB).AddItem(nome, numero);
            }
        }

        public void Edit(int key, string nome, string numero)
        {
            if(!nome.Equals(String.Empty) && !numero.Equals(String.Empty))
            {
                (ag as A.IAgendaDB).ChangeItem(key, nome, numero);
            }
        }

        public void Remove(int key)
        {
            (ag as A.IAgendaDB).RemoveItem(key);
        }

        public void InsertOutlookItem(A.OutlookItem item)
        {
            (ag as A.IAgendaOutlook).AddOutlookItem(item);
        }

        public void EditOutlookItem(A.OutlookItem item)
        {
            (ag as A.IAgendaOutlook).ChangeOutlookItem(item);
        }

        public void RemoveOutlookItem(A.OutlookItem item)
        {
            (ag as A.IAgendaOutlook).RemoveOutlookItem(item);
        }

        public void ForceOutlookSync()
        {
            (ag as A.IAgendaOutlook).SyncOutlook();
        }
        #endregion

        #region IAgenda
        public string Locate(string value)
        {
            try
            {
                // Any exception below, including one from the backend or the EEPROM tables, ends
                // in the null at the bottom.
                if (value.Equals(String.Empty)) { return null; }

                if (ag != null)
                {
                    string encontrado = ag.Find(value);
                    // An empty string from Find counts as no match, so the search goes on to the
                    // PABX books.
                    if (!encontrado.Equals(String.Empty)) { return encontrado; }
                }
                return LocatePabx(value);
            }
            catch { }
            return null;
        }

        private string LocatePabx(string num)
        {
            if (Eep.InterfacePabx.Interface == null) { return null; }
            // The station's own id picks its individual book; isExistAgenda guards that lookup,
            // since not every id has one.
            int id = Com.QuemSouEu;
            bool isExistAgenda = Eep.InterfacePabx.Agenda.AgendaIndividual.Contains(id);

            String encontrado;
            //Ramal Individual Exato
            if (isExistAgenda)
            {
                foreach (KeyValuePair<int, Eep.AgendaE2p.Agenda_t> item in Eep.InterfacePabx.Agenda.AgendaIndividual[id])
                {
                    if (item.Value.AgendaCPCT.Equals(num))
                    {
                        encontrado = item.Value.Nome;
                        // An entry whose number matches but whose name is empty is skipped, and
                        // the scan continues.
                        if (!encontrado.Equals(String.Empty)) { return encontrado; }
                    }
                }
            }
            //Ramal Geral Exato
            foreach (KeyValuePair<int, Eep.AgendaE2p.Agenda_t> item in Eep.InterfacePabx.Agenda.AgendaGlobal)
            {
                if (item.Value.AgendaCPCT.Equals(num))
                {
                    encontrado = item.Value.Nome;
                    if (!encontrado.Equals(String.Empty)) { return encontrado; }
                }
            }

            // Suffix matching runs only after both exact passes fail, so an exact global hit beats
            // a near individual one. For example, num "551133334444" and a stored "33334444" both
            // end in "33334444", so they match.
            if (num.Length >= 8)
            {
                //Ramal Individual Quase
                string final8 = num.Substring(num.Length - 8);
                if (isExistAgenda)
                {
                    foreach (KeyValuePair<int, Eep.AgendaE2p.Agenda_t> item in Eep.InterfacePabx.Agenda.AgendaIndividual[id])
                    {
                        if (item.Value.AgendaCPCT.Length >= 8 && item.Value.AgendaCPCT.Substring(item.Value.AgendaCPCT.Length - 8).Equals(final8))
                        {
                            encontrado = item.Value.Nome;
                            if (!encontrado.Equals(String.Empty)) { return encontrado; }
                        }
                    }
                }
                //Ramal Geral Quase
                foreach (KeyValuePair<int, Eep.AgendaE2p.Agenda_t> item in Eep.InterfacePabx.Agenda.AgendaGlobal)
                {
                    if (item.Value.AgendaCPCT.Length >= 8 && item.Value.AgendaCPCT.Substring(item.Value.AgendaCPCT.Length - 8).Equals(final8))
                    {
                        encontrado = item.Value.Nome;
                        if (!encontrado.Equals(String.Empty)) { return encontrado; }
                    }
                }
            }
            return null;
        }
        #endregion
    }
}
