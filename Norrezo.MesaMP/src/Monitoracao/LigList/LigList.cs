/*
 * Records each call that rings this console and lists those calls in a window. ProcessData parses
 * refresh packets and appends to the static log under its lock. It then asks every open LigList to
 * reload on that window's own thread. The window fills its list from the log on Load, newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Norrezo.MesaMP.Com32;
using Norrezo.MesaMP.Eeprom;
using Norrezo.PABX;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

namespace Norrezo.MesaMP.Monitoracao.LigList
{
    /// <summary>
    /// The calls that rang this console: when, and who called (extension, or trunk with its caller
    /// ID when one was received).
    /// </summary>
    public class LigList : Form
    {
        public class Ligacao
        {
            /// <summary>
            /// Set to the time the packet is processed here, not a time carried in the packet.
            /// </summary>
            public DateTime Quando;
            public string Quem;
        }

        /// <summary>
        /// Shared by all windows and by ProcessData, and locked on itself.
        /// </summary>
        public static readonly List<Ligacao> Ligacoes = new List<Ligacao>();

        private readonly ListView lista;

        public LigList()
        {
            Text = MonitorResource.ll_Text;
            ClientSize = new Size(360, 240);
            lista = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            lista.Columns.Add("", 120);
            lista.Columns.Add(MonitorResource.ll_in, 220);
            Controls.Add(lista);
            Load += (s, e) => Lista();
        }

        private void Lista()
        {
            lista.Items.Clear();
            lock (Ligacoes)
                foreach (Ligacao l in Ligacoes)
                    lista.Items.Insert(0, new ListViewItem(new[] { l.Quando.ToString("dd/MM HH:mm:ss"), l.Quem }));
        }

        /// <summary>
        /// Takes a spontaneous refresh packet: each ring record for this console is a call.
        /// </summary>
        public static void ProcessData(byte[] info)
        {
            // Requires the command byte plus at least one full record.
            if (info.Length < 5 || (RefreshComando)info[0] != RefreshComando.RTOCANDORING) return;
            // Records are 4 bytes from byte 1: the rung port, then the calling port. A trailing
            // partial record is ignored, so 9 bytes give records at 1 and 5.
            for (int i = 1; i + 3 < info.Length; i += 4)
            {
                if (Protocol.cPorta(info[i], info[i + 1]) != Com.QuemSouEu) continue;
                int p = Protocol.cPorta(info[i + 2], info[i + 3]);
                string quem;
                // Ports below NRamaisTotal are extensions, the next NTroncosTotal are trunks, and
                // any other port is skipped. With 64 extensions, port 66 is trunk index 2, shown
                // as T3.
                if (p < Vals.NRamaisTotal)
                    quem = InterfacePabx.Eeprom.NumFlex.GetNum(p);
                else if (p - Vals.NRamaisTotal < Vals.NTroncosTotal)
                {
                    int tr = p - Vals.NRamaisTotal;
                    quem = "T" + (tr + 1);
                    if (MesaStatus.Status.SBina.ContainsKey(tr))
                        quem += " " + MesaStatus.Status.SBina[tr].ToString().Trim();
                }
                else continue;
                lock (Ligacoes) Ligacoes.Add(new Ligacao { Quando = DateTime.Now, Quem = quem });
                foreach (Form f in MesaMP.Mesa.OpenWindows)
                    if (f is LigList) f.BeginInvoke(new MethodInvoker(((LigList)f).Lista));
            }
        }
    }
}
