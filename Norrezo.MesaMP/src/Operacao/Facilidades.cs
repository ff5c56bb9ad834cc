/*
 * Shows a read-only text summary of this console's settings and the service mode. Instance points
 * to the window only from Load until close, so other code can call AcertaValues on the open
 * window. AcertaValues rebuilds the text from the current interface and status objects.
 */
using System.Drawing;
using System.Windows.Forms;
using Norrezo.MesaMP.Eeprom;
using Norrezo.MesaMP.Monitoracao;

namespace Norrezo.MesaMP.Operacao
{
    /// <summary>
    /// This console's facilities as the PABX reports them, and the service mode.
    /// </summary>
    public class Facilidades : Form
    {
        /// <summary>The open window, or null.</summary>
        public static Facilidades Instance;

        private readonly Label valores;

        public Facilidades()
        {
            Text = "Facilidades";
            ClientSize = new Size(300, 130);
            valores = new Label { Dock = DockStyle.Fill, Padding = new Padding(10) };
            Controls.Add(valores);
            // Instance is set on Load rather than in the constructor, so it refers only to a
            // window that is shown.
            Load += (s, e) => { Instance = this; AcertaValues(); };
            FormClosed += (s, e) => Instance = null;
        }

        public void AcertaValues()
        {
            InterfaceMesa i = InterfacePabx.Interface;
            MesaStatus m = MesaStatus.Status;
            // If either source is missing, the text is blank.
            if (i == null || m == null) { valores.Text = string.Empty; return; }
            valores.Text =
                "Ausente: " + (i.Ausente ? "sim" : "não") + "\n" +
                "Atendimento compulsório: " + (i.AtendimentoCompulsorio ? "sim" : "não") + "\n" +
                "Despertador: " + (i.Despertador != 0 ? string.Format("{0:00}:{1:00}", i.HoraDespertador, i.MinDespertador) : "desligado") + "\n" +
                "Transbordo: " + i.Transbordo + "\n" +
                "Serviço: " + (m.ServicoNoturno ? "noturno" : "diurno") + (m.ServicoAutomatico ? " (automático)" : "");
        }
    }
}
