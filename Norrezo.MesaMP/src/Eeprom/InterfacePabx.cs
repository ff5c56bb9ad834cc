namespace Norrezo.MesaMP.Eeprom {
    using System.Collections.Generic;
    using Norrezo.PABX;
    using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

    /// <summary>
    /// The loaded PABX configuration, its phone book, and this console's facilities.
    /// </summary>
    internal static class InterfacePabx {
        public static Eeprom Eeprom;
        public static AgendaE2p Agenda;
        public static InterfaceMesa Interface;

        public static void Load(string file) {
            Eeprom = new Eeprom(file);
            Agenda = Eeprom.Agenda;
            Interface = Interface ?? new InterfaceMesa();
        }

        /// <summary>
        /// True when the port is the day or night attendant of a trunk group.
        /// </summary>
        public static bool ehAtendedor(int port) {
            for (int i = 0; i < Vals.NFeixes; i++) {
                if (Eeprom.NumFlex.GetIndex(Eeprom.Feixes[i].RamDiurno) == port ||
                    Eeprom.NumFlex.GetIndex(Eeprom.Feixes[i].RamNoturno) == port)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// This console's facilities as the PABX reports them.
    /// </summary>
    internal class InterfaceMesa {
        public bool Ausente, AtendimentoCompulsorio;
        public int Despertador, Transbordo, HoraDespertador, MinDespertador;

        public bool SouAtendedor { get { return InterfacePabx.ehAtendedor(Com.QuemSouEu); } }

        /// <summary>
        /// The extensions this console shows.
        /// </summary>
        public IEnumerable<string> RamaisQueue { get { return InterfacePabx.Eeprom.NumFlex.Numeros; } }
    }
}
