/*
 * Draws a grid of status cells, where each subclass decides which indices appear and how each is
 * named, coloured and marked. RefreshList fills Indices, and a cell's position in that list sets
 * its place on screen, left to right and wrapping at the window width. SingleDraw invalidates one
 * cell from any thread. OnPaint then repaints only the cells inside the clip, reading live state
 * through the virtual Nome, Estado and Atendedor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Norrezo.MesaMP.Eeprom;
using Norrezo.PABX;

namespace Norrezo.MesaMP.Monitoracao
{
    /// <summary>
    /// States prefixed tr belong to trunks. None marks an index the extension and trunk monitors
    /// leave out of their lists.
    /// </summary>
    public enum EstadosDraw
    {
        None, Livre, OcupadoEsperaLivre, OcupadoEsperaOcupada, Ausente, Rechamada, Cadeado, Estacionado,
        ComSigame, ComDesvio, TocandoRing, Espera, TomOcupado, Intercalado, Conferencia, trLivreLP, trLivre,
        trConversando, trChamado, trEspera, trEstacionado, trBloqueado, Registrado, NaoRegistrado
    }

    /// <summary>
    /// A window of cells, one per index it shows: the name (or number) and the state as text and
    /// colour. SingleDraw redraws one index's cell from any thread.
    /// </summary>
    public class Monitor : Form
    {
        protected const int Largura = 110, Altura = 38;
        /// <summary>
        /// The position in this list is the cell's place on screen, and each value indexes the
        /// status arrays.
        /// </summary>
        protected List<int> Indices = new List<int>();

        public Monitor()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            ClientSize = new Size(4 * Largura, 6 * Altura);
            Load += (s, e) => RefreshList();
            // A new width can change the column count, so every cell is redrawn.
            Resize += (s, e) => Invalidate();
        }

        /// <summary>Rebuilds the list of indices shown.</summary>
        public virtual void RefreshList()
        {
            Invalidate();
        }

        protected virtual string Nome(int i) { return i.ToString(); }
        protected virtual EstadosDraw Estado(int i) { return EstadosDraw.None; }
        protected virtual bool Atendedor(int i) { return false; }

        public void SingleDraw(int i)
        {
            if (!IsHandleCreated) return;
            // The handle check comes first because BeginInvoke needs a handle.
            if (InvokeRequired) { BeginInvoke(new Action<int>(SingleDraw), i); return; }
            int p = Indices.IndexOf(i);
            if (p >= 0) Invalidate(Celula(p));
        }

        private Rectangle Celula(int p)
        {
            // The column count is at least 1. A 440-pixel width gives 4 columns, so position 5 is
            // at column 1, row 1: rectangle (110, 38).
            int colunas = Math.Max(1, ClientSize.Width / Largura);
            return new Rectangle(p % colunas * Largura, p / colunas * Altura, Largura, Altura);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (MesaStatus.Status == null) return;
            for (int p = 0; p < Indices.Count; p++)
            {
                Rectangle r = Celula(p);
                // Cells outside the clip are skipped, so a SingleDraw repaints only its own cell.
                if (!e.ClipRectangle.IntersectsWith(r)) continue;
                EstadosDraw estado = Estado(Indices[p]);
                r.Inflate(-2, -2);
                using (Brush b = new SolidBrush(Cor(estado)))
                    e.Graphics.FillRectangle(b, r);
                // An attendant gets a 3-pixel blue border, and every other cell a gray one.
                e.Graphics.DrawRectangle(Atendedor(Indices[p]) ? new Pen(Color.Blue, 3) : Pens.Gray, r);
                e.Graphics.DrawString(Nome(Indices[p]), Font, Brushes.Black, r.X + 3, r.Y + 2);
                e.Graphics.DrawString(estado.ToString(), Font, Brushes.Black, r.X + 3, r.Y + 18);
            }
        }

        /// <summary>
        /// States not listed, such as trConversando or OcupadoEsperaLivre, fall to Salmon.
        /// </summary>
        public static Color Cor(EstadosDraw e)
        {
            switch (e)
            {
                case EstadosDraw.Livre: case EstadosDraw.trLivre: case EstadosDraw.Registrado: return Color.PaleGreen;
                case EstadosDraw.trLivreLP: return Color.MediumAquamarine;
                case EstadosDraw.TocandoRing: case EstadosDraw.trChamado: return Color.Gold;
                case EstadosDraw.Espera: case EstadosDraw.trEspera: case EstadosDraw.Estacionado: case EstadosDraw.trEstacionado: return Color.Orange;
                case EstadosDraw.Ausente: case EstadosDraw.ComSigame: case EstadosDraw.ComDesvio: case EstadosDraw.Rechamada: return Color.LightSkyBlue;
                case EstadosDraw.Cadeado: case EstadosDraw.trBloqueado: case EstadosDraw.NaoRegistrado: return Color.LightGray;
                case EstadosDraw.None: return Color.WhiteSmoke;
                default: return Color.Salmon;
            }
        }
    }

    /// <summary>Extensions that exist on the PABX, with their numbers.</summary>
    public class MonitorRamBase : Monitor
    {
        public override void RefreshList()
        {
            List<int> l = new List<int>();
            if (MesaStatus.Status != null)
                for (int i = 0; i < Vals.NRamaisTotal; i++)
                    if (MesaStatus.Status.Ramais[i].Estado != EstadosDraw.None) l.Add(i);
            // Ordena lets a subclass reorder the list before it becomes the layout.
            Indices = Ordena(l);
            Invalidate();
        }

        protected virtual List<int> Ordena(List<int> l) { return l; }
        protected override string Nome(int i) { return InterfacePabx.Eeprom.NumFlex.GetNum(i); }
        protected override EstadosDraw Estado(int i) { return MesaStatus.Status.Ramais[i].Estado; }
        protected override bool Atendedor(int i) { return MesaStatus.Status.Ramais[i].Atendedor; }
    }

    /// <summary>Key-system view: every extension.</summary>
    public class MonitorKs : MonitorRamBase
    {
        public MonitorKs() { Text = "Ramais"; }
    }

    /// <summary>Extensions by their group.</summary>
    public class MonitorRPG : MonitorRamBase
    {
        public MonitorRPG() { Text = MonitorResource.Grupo; }

        /// <summary>
        /// Maps the index to its number, then looks the extension's group up by that number.
        /// </summary>
        private static int Grupo(int i) { return InterfacePabx.Eeprom.Ramais[InterfacePabx.Eeprom.NumFlex.GetNum(i)].Grupo; }

        protected override List<int> Ordena(List<int> l)
        {
            // Sorts by group, then by index. Index 9 in group 1 comes before index 5 in group 2.
            l.Sort((a, b) => Grupo(a) != Grupo(b) ? Grupo(a).CompareTo(Grupo(b)) : a.CompareTo(b));
            return l;
        }

        protected override string Nome(int i) { return "G" + Grupo(i) + "  " + base.Nome(i); }
    }

    /// <summary>Trunks, numbered from 1.</summary>
    public class MonitorTrBase : Monitor
    {
        public MonitorTrBase() { Text = "Troncos"; }

        public override void RefreshList()
        {
            Indices.Clear();
            // With no status the loop never runs and the window stays empty.
            for (int i = 0; MesaStatus.Status != null && i < Vals.NTroncosTotal; i++)
                if (MesaStatus.Status.Troncos[i].Estado != EstadosDraw.None) Indices.Add(i);
            Invalidate();
        }

        protected override string Nome(int i) { return "T" + (i + 1); }
        protected override EstadosDraw Estado(int i) { return MesaStatus.Status.Troncos[i].Estado; }
        protected override bool Atendedor(int i) { return MesaStatus.Status.Troncos[i].Atendedor; }
    }

    /// <summary>Registrations of the SIP integrations, with the names the server gives them.</summary>
    public class MonitorSipBase : Monitor
    {
        public MonitorSipBase() { Text = MonitorResource.SipInt; }

        public override void RefreshList()
        {
            Indices.Clear();
            // Every integration is listed, whatever its state.
            for (int i = 0; i < Vals.NSipInts; i++) Indices.Add(i);
            Invalidate();
        }

        protected override string Nome(int i) { return IdcString.buildString(string.Empty, i + 1).TrimEnd(' ', ':'); }
        protected override EstadosDraw Estado(int i) { return MesaStatus.Status.SipIntegrado[i].Estado; }
    }

    /// <summary>Registrations of the operators.</summary>
    public class MonitorORBase : Monitor
    {
        public MonitorORBase() { Text = "Operadores"; }

        public override void RefreshList()
        {
            Indices.Clear();
            for (int i = 0; i < Vals.NOpRegistrar; i++) Indices.Add(i);
            Invalidate();
        }

        protected override string Nome(int i) { return "OR " + (i + 1); }
        protected override EstadosDraw Estado(int i) { return MesaStatus.Status.OpRegistrar[i].Estado; }
    }

    /// <summary>The attendant queue of this console: who waits in each slot.</summary>
    public class MonitorFila : Monitor
    {
        public MonitorFila()
        {
            Text = "Fila";
            // The 20 slots are fixed here, and RefreshList is not overridden, so the list never
            // changes.
            for (int i = 0; i < 20; i++) Indices.Add(i);
        }

        private static int Porta(int i) { return MesaStatus.Status.FilaAT[i].Porta; }

        protected override string Nome(int i)
        {
            int p = Porta(i);
            // An empty slot shows only its number, so slot index 0 reads "1:".
            if (p == Protocol.INVALIDO) return (i + 1) + ":";
            if (p < Vals.NRamaisTotal) return (i + 1) + ": " + InterfacePabx.Eeprom.NumFlex.GetNum(p);
            // Trunk ports follow the extensions, so port NRamaisTotal + 1 reads T2.
            return (i + 1) + ": T" + (p - Vals.NRamaisTotal + 1);
        }

        /// <summary>
        /// Any occupied slot is drawn as Espera.
        /// </summary>
        protected override EstadosDraw Estado(int i) { return Porta(i) == Protocol.INVALIDO ? EstadosDraw.None : EstadosDraw.Espera; }
    }
}
