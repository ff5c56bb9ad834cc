/*
 * Holds per-model capacity figures and a byte-framed link protocol that depends on them.
 * Vals.Update must run before decoding, because Protocol checks each incoming address against
 * Vals.NRamaisTotal. Protocol receives bytes one at a time through Decode and runs them through a
 * state machine. Each data frame is answered with ACK or NACK and reported through OnDecodePacket.
 * Received ACK, NACK and ABORT frames drive a stop-and-wait transmit queue: one packet is in
 * flight, it is resent on NACK or timeout, and OnDecodeFlag fires when it is acknowledged or
 * aborted. A keep-alive packet is sent 15 seconds after the last finished frame.
 */
namespace Norrezo.PABX {
  using System;
  using System.Collections.Generic;
  using System.Timers;

  /// <summary>
  /// Raised by Protocol after a data frame whose checksum sums to zero, once its ACK has been sent.
  /// </summary>
  public delegate void DecodePacketEvent(Protocol.Enderecos Endereco, Protocol.Comandos Tipo, byte[] Info);
  /// <summary>
  /// Raised by Protocol when the packet at the head of the transmit queue gets ACK or ABORT (or
  /// NACK for the keep-alive), with that packet's type and address.
  /// </summary>
  public delegate void DecodeFlagEvent(Protocol.Flags flag, Protocol.Comandos tipo, Protocol.Enderecos addr);

  #region enums
  public enum Model {
    XIP500, XIP270, XIP240, XIP230, XIP220,
    #region modelo_internal
    XIP220GSM,
    #endregion modelo_internal
    XT320, XT160, XT100, XIP230LITE, XIP220LITE,
    #region modelo_internal
    XIP220GSMLITE,
    XIP220GIGA, XIP220LITEIP,
    #endregion modelo_internal
    XIP220GIGAL
  }
  #endregion

  #region Vals
  /// <summary>
  /// Classe estática com alguns valores e métodos comuns ao continuun
  /// </summary>
  public static class Vals {
    #region atributos
    public static ushort NGrupos {
      get { return 15; }
    }
    public static ushort NFeixes {
      get { return 11; }
    }
    public static ushort NContas {
      get;
      private set;
    }
    public static ushort NSipInts {
      get;
      private set;
    }
    public static ushort NOpRegistrar {
      get;
      private set;
    }
    public static Model Pabx {
      get;
      private set;
    }
    public static ushort NRamais {
      get;
      private set;
    }
    public static ushort NRamaisIP {
      get;
      private set;
    }
    public static ushort NTroncos {
      get;
      private set;
    }

    public static ushort NPlacas {
      get;
      private set;
    }
    public static ushort NTroncosVoIP {
      get;
      private set;
    }
    public static bool TemVoip {
      get;
      private set;
    }
    public static int SlotE1 {
      get;
      private set;
    }
    public static int NTroncosTotal {
      get { return NTroncos + NTroncosVoIP; }
    }
    public static int ModularidadePlacaRamal {
      get;
      private set;
    }
    /// <summary>
    /// Total extensions, analogue plus IP. Only the four models in the first check are uncapped.
    /// For example, the case passing 112 and 100 gives 212, which is reported as 201. Before Update
    /// runs, this is 0.
    /// </summary>
    public static int NRamaisTotal {
      get {
        if (Pabx == Model.XIP500 || Pabx == Model.XT320 ||
          Pabx == Model.XIP220GIGA || Pabx == Model.XIP220GIGAL)
          return NRamais + NRamaisIP;
        return Math.Min(NRamais + NRamaisIP, 201);
      }
    }
    #endregion
    /// <summary>
    /// Assigns every capacity property in one step, so a model switch never leaves values from two
    /// models mixed. The argument order must match the columns used in Update.
    /// </summary>
    private static void set(
      Model aPabx, ushort aNRamais, ushort aNRamaisIP, ushort aNTroncos,
      ushort aNTroncosVoIP, ushort aNPlacas, bool aTemVoip,
      int aSlotE1, int aModularidade,
      ushort aNOpRegistrar, ushort aNContas, ushort aNSipInts) {

      Pabx = aPabx;
      NRamais = aNRamais; NRamaisIP = aNRamaisIP; NTroncos = aNTroncos;
      NTroncosVoIP = aNTroncosVoIP; NPlacas = aNPlacas;
      TemVoip = aTemVoip; SlotE1 = aSlotE1;
      ModularidadePlacaRamal = aModularidade;

      NOpRegistrar = aNOpRegistrar;
      NContas = aNContas; NSipInts = aNSipInts;
      return;
    }

    /// <summary>
    /// Every Model value has a case, so the exception only fires for integers cast to Model outside
    /// the enum. Reading the XIP220 row: 32 extensions, 100 IP, 46 trunks, 60 VoIP trunks, 10
    /// boards, VoIP on, E1 slot 0, modularity 4, then 2, 1000 and 64.
    /// </summary>
    public static void Update(Model P) {
      switch (P) {
        case Model.XIP500: set(Model.XIP500, 272, 100, 68, 60, 18, true, 16, 8, 2, 1000, 64); return;
        case Model.XIP270: set(Model.XIP270, 112, 100, 68, 60, 8, true, 6, 8, 2, 1000, 64); return;
        case Model.XIP240: set(Model.XIP240, 80, 100, 68, 60, 6, true, 4, 8, 2, 1000, 64); return;
        case Model.XIP230: set(Model.XIP230, 44, 100, 52, 60, 13, true, 0, 4, 2, 1000, 64); return;
        case Model.XIP220: set(Model.XIP220, 32, 100, 46, 60, 10, true, 0, 4, 2, 1000, 64); return;
        #region modelo_internal
        case Model.XIP220LITEIP: set(Model.XIP220LITEIP, 32, 20, 16, 12, 10, true, 0, 4, 2, 1000, 64); return;
        case Model.XIP220GSM: set(Model.XIP220GSM, 16, 52, 4, 20, 9, true, 0, 4, 2, 1000, 64); return;
        #endregion
        case Model.XT320: set(Model.XT320, 272, 0, 68, 0, 18, false, 16, 8, 0, 1000, 0); return;
        case Model.XT160: set(Model.XT160, 112, 0, 68, 0, 7, false, 6, 8, 0, 1000, 0); return;
        case Model.XT100: set(Model.XT100, 80, 0, 68, 0, 5, false, 4, 8, 0, 1000, 0); return;
        case Model.XIP230LITE: set(Model.XIP230LITE, 44, 0, 52, 0, 13, false, 0, 4, 0, 1000, 0); return;
        case Model.XIP220LITE: set(Model.XIP220LITE, 32, 0, 46, 0, 10, false, 0, 4, 0, 1000, 0); return;
        #region modelo_internal
        case Model.XIP220GSMLITE: set(Model.XIP220GSMLITE, 16, 0, 4, 0, 8, false, 0, 4, 0, 1000, 0); return;
        case Model.XIP220GIGA: set(Model.XIP220GIGA, 28, 200, 44, 60, 9, true, 0, 4, 2, 1000, 64); return;
        #endregion
        case Model.XIP220GIGAL: set(Model.XIP220GIGAL, 32, 200, 46, 60, 10, true, 0, 4, 2, 1000, 64); return;

        default: throw new ApplicationException("Pabx invalido");
      }//fim switch
    }

    /// <summary>
    /// Returns false for exactly the six models that Update configures with TemVoip false. It gives
    /// the same answer without changing the static state.
    /// </summary>
    public static bool getVoip(Model model) {
      return
        (model != Model.XT160) && (model != Model.XT100) && (model != Model.XT320) &&
        (model != Model.XIP230LITE) && (model != Model.XIP220LITE) && (model != Model.XIP220GSMLITE);
    }

    /// <summary>
    /// Matches the NOpRegistrar value that Update would set: 2 with VoIP, 0 without.
    /// </summary>
    public static int getNOpReg(Model model) {
      if (!getVoip(model))
        return 0;
      return 2;
    }

    /// <summary>
    /// Matches the NSipInts value that Update would set: 64 with VoIP, 0 without.
    /// </summary>
    public static int getNSipInt(Model model) {
      if (!getVoip(model))
        return 0;
      return 64;
    }

  }//fim Vals
  #endregion

  #region Protocol 
  /// <summary>
  /// Classe base do continuum
  /// </summary>
  public class Protocol {
    public const int INVALIDO = 0xFFFF;

    #region enums
    public enum PabxIds {
      PABXXIP500 = 200, PABXXIP270 = 160, PABXXIP240 = 120,
      PABXXIP230 = 230, PABXXIP220 = 220, PABXXIP220GSM = 51,
      PABXXT320 = 199, PABXXT160 = 159, PABXXT100 = 100,
      PABXXIP230LT = 231, PABXXIP220LT = 221, PABXXIP220GSMLT = 50,
      PABXOSP2700 = 27, PABXSIP250 = 250,
      PABXXIP220GIGA = 222, PABXXIP220LITEIP = 223, PABXXIP220GIGAL = 224
    }
    /// <summary>
    /// Receiver states in byte order of a frame. Their numeric order indexes EstadoFuncs, so the
    /// two must stay aligned.
    /// </summary>
    private enum Estados {
      TamH, TamL, Tipo, EndH, EndL, Info, Chk, Flag
    }
    public delegate void EstadoFunc(byte b);

    public enum Enderecos {
      OPCIONAL = 0xFFFA, TARIFACAO = 0xFFFB, MESA = 0xFFFC, LEITURA = 0xFFFD, CONFERENCIA = 0xFFFB, BROADCAST = 0xFFFF
    }

    public enum Comandos {
      TXPOST, RXPEDATIVARMESAPC = 0x0A,
      RXPEDDESATIVARMESAPC = 0x0B, RXPEDDUMPE2PROM = 0x0C, TXDUMPE2PROM = 0x0D,
      RXPEDPROGE2PROM = 0x0E, TXOKPR = 0x0F, RXPROGE2PROM = 0x10,
      RXPEDDUMPMENSAGENS = 0x11, TXMENSAGENS = 0x12, RXPEDPROGMENSAGENS = 0x13,
      RXMENSAGENS = 0x14, RXPEDDATA = 0x15, TXDATA = 0x16,
      RXPEDCANCELA = 0x17, TXCANCELOU = 0x18, RXPEDBILHETAGEM = 0x19,
      TX_OM_BILHETANDO = 0x1A, TXBILHETAGEM = 0x1B, RXPEDREFRESH = 0x1C,
      RXCLICKDIREITA = 0x1D, TXCLICKDIREITA = 0x1E, TXREFRESHCOMPLETO = 0x1F,
      TXREFRESHESPONTANEO = 0x20, RXCAPTURAFILA = 0x21, RXGANCHO = 0x22,
      RXNUMDISCADO = 0x23, TXALARME = 0x24, TXDEPURACAO = 0x25,
      TXLOG = 0x26, TXSTRING = 0x27, RXIDWINCH = 0x28,
      TXIDWINCH = 0x29, RXPEDFORMATAWINCH = 0x2A, TXFORMATAWINCH = 0x2B,
      RXMARCABADMSG = 0x2C, RXPEDTESTEPRODUCAO = 0x2D, TXTESTEPRODUCAO = 0x2E,
      RXPEDSOMAE2PROM = 0x2F, TXSOMAE2PROM = 0x30, RXPEDRESGERAL = 0x31,
      TXRESGERAL = 0x32, TXIDPABX = 0x33, RXRAMALSERIAL = 0x34,
      TXLOGTRDIG = 0x35, RXPROGRAMACAO = 0x36, RXPEDTESTEPRODUCAOFABRICA = 0x37,
      RXIDE2PABX = 0x38, TXIDE2PABX = 0x39, RXPEDCHAVESOFTWARE = 0x3A,
      TXCHAVESOFTWARE = 0x3B, RXSENHACHAVESOFTWARE = 0x3C, TXCHAVEOK = 0x3D,
      RXHABLOGOPC = 0x3E, RXGRAVARAMAL = 0x3F, TXGRAVAERRO = 0x40,
      TXGRAVAOK = 0x41, RXTESTEVIVO = 0x42, RXCTIDEFINEPA = 0x43,
      RXGRUPOCTI = 0x44, CTIDESATIVATODAS = 0x45, __LIVRE__ = 0x46,
      TXCHAVEPUBLICA = 0x47, RXSENHA = 0x48, TXSENHA = 0x49,
      RXPEDAGENDA = 0x4a, TXAGENDA = 0x4b, RXGRAVAAGENDA = 0x4c,
      TXGRAVAAGENDA = 0x4d, RXDISCAGEMFQDN = 0x4e,
      RXPEDECOMUNICA = 0x4F,
      FIMTIPOS = 0x50,
      TXTESTEVIVO = 0xF1
    }

    public enum Flags {
      TIMEOUT = 0, ACK = 0xFB, NACK = 0xFC, ABORT = 0xFD, FLAG = 0xFE
    }
    #endregion

    #region variaveis
    public delegate void Transmitter(byte[] data);
    /// <summary>
    /// Keeps its own copy of the info bytes, so a caller may reuse its buffer after TransmitePacote
    /// returns.
    /// </summary>
    private class Pacote {
      private readonly byte tipo;
      private readonly byte[] info;
      private readonly ushort origem;

      public byte Tipo { get { return tipo; } }
      public byte[] Info { get { return info; } }
      public ushort Origem { get { return origem; } }

      public Pacote(byte tipo, byte[] info, ushort origem) {
        this.tipo = tipo;
        if (info == null) this.info = null;
        else {
          this.info = new byte[info.Length];
          Array.Copy(info, this.info, info.Length);
        }
        this.origem = origem;
      }
    }

    public event DecodeFlagEvent OnDecodeFlag;

    public event DecodePacketEvent OnDecodePacket;

    private readonly Transmitter txdata;

    /// <summary>
    /// Receive-side fields; only the thread calling Decode touches them, unlike the transmit queue.
    /// </summary>
    private ushort tamanho;
    private Comandos tipo;
    private Enderecos endereco;
    private byte[] info;
    private byte checksum;
    private int p;

    private Estados Estado;
    private EstadoFunc[] EstadoFuncs;

    /// <summary>
    /// Retry counters for the head packet. AvancaFilaTx resets both, so they never carry over to
    /// the next packet.
    /// </summary>
    private int NACK_control;
    private int Timeout_control;

    private Queue<Pacote> FilaTx;
    private Timer timeout;
    private Timer testeVivo;
    #endregion

    #region construtor
    public Protocol(Transmitter t) {
      txdata = t; info = null; p = 0;
      EstadoFuncs =
          new EstadoFunc[8] {
            DecodeTamH,DecodeTamL,DecodeTipo, DecodeEndH,
            DecodeEndL,DecodeInfo,DecodeChk, DecodeFlag
          };
      Estado = Estados.TamH;
      FilaTx = new Queue<Pacote>();

      // One-shot 5 s wait for the peer's answer. TxPkt re-arms it on every send, and a received
      // flag frame stops it.
      timeout = new Timer();
      timeout.Enabled = false;
      timeout.Interval = 5000;
      timeout.AutoReset = false;
      timeout.Elapsed += OnTimeoutEvent;

      // One-shot 15 s keep-alive. DecodeTamH stops it when a frame starts and DecodeFlag re-arms
      // it when one ends, so it only fires after that long without a finished frame.
      testeVivo = new Timer();
      testeVivo.Enabled = false;
      testeVivo.Interval = 15000;
      testeVivo.AutoReset = false;
      testeVivo.Elapsed += testeVivo_Elapsed;

      return;
    }

    void testeVivo_Elapsed(object sender, ElapsedEventArgs e) {
      testeVivo.Enabled = false;
      // The keep-alive goes through the normal queue, so it waits behind any packet still in
      // flight.
      TransmitePacote(Comandos.RXTESTEVIVO, null, (Enderecos)0);
    }
    #endregion

    #region receptor
    /// <summary>
    /// Feed received bytes in order. The handler for the current state consumes each byte and picks
    /// the next state.
    /// </summary>
    public void Decode(byte b) {
      if (Estado > Estados.Flag)
        Estado = Estados.TamH;
      EstadoFuncs[(int)Estado](b);
    }

    /// <summary>
    /// A first byte below 32 starts a data frame as the high length byte, so lengths reach at most
    /// 0x1FFF. An ACK, NACK or ABORT byte starts a two-byte flag frame. Any other byte is ignored
    /// and the state stays here, which lets the receiver resynchronise.
    /// </summary>
    private void DecodeTamH(byte b) {
      testeVivo.Enabled = false;
      tamanho = (ushort)(b << 8 & 0XFF00);
      checksum = b; info = null;
      if (b < 32) Estado = Estados.TamL;
      else if (b == (byte)Flags.ACK || b == (byte)Flags.NACK ||
        b == (byte)Flags.ABORT) {
        tipo = (Comandos)b;
        Estado = Estados.Flag;
      }

    }
    private void DecodeTamL(byte b) { checksum += b; tamanho |= (ushort)(b & 0xFF); Estado = Estados.Tipo; }
    private void DecodeTipo(byte b) {
      // Type codes above FIMTIPOS are outside the Comandos range the receiver accepts, so the
      // frame is dropped and decoding resynchronises at the next byte.
      if (b > (byte)Comandos.FIMTIPOS) { Estado = Estados.TamH; return; }
      checksum += b; tipo = (Comandos)b; Estado = Estados.EndH;
    }
    private void DecodeEndH(byte b) {
      checksum += b; endereco = (Enderecos)(b << 8 & 0XFF00);
      Estado = Estados.EndL;
    }

    /// <summary>
    /// Addresses above NRamaisTotal other than BROADCAST drop the frame silently, with no ACK or
    /// NACK. That includes the other named Enderecos values.
    /// </summary>
    private void DecodeEndL(byte b) {
      checksum += b; endereco |= (Enderecos)(b & 0xFF);
      if ((int)endereco > Vals.NRamaisTotal && endereco != Enderecos.BROADCAST)
      { Estado = Estados.TamH; }
      else {
        info = new byte[tamanho]; p = 0; Estado = Estados.Info;
      }
    }
    private void DecodeInfo(byte b) {
      // With a zero length there is no info byte, so this byte is the checksum. The buffer is
      // still a zero-length array.
      if (tamanho == 0) DecodeChk(b);
      else {
        checksum += b; info[p++] = b;
        if (p == tamanho) Estado = Estados.Chk;
      }
    }
    private void DecodeChk(byte b) { checksum += b; Estado = Estados.Flag; }
    /// <summary>
    /// A trailing byte other than FLAG discards the frame with no reply. Flag-frame types (0xFB to
    /// 0xFD) cannot clash with data types, because DecodeTipo rejects anything above 0x50.
    /// </summary>
    private void DecodeFlag(byte b) {
      if (b == (byte)Flags.FLAG) {
        if (tipo == (Comandos)Flags.ACK || tipo == (Comandos)Flags.NACK ||
          tipo == (Comandos)Flags.ABORT) {
          timeout.Enabled = false;
          rxFlag((Flags)tipo);
        }
        else if (checksum == 0) {
          // ACK and NACK replies go straight to txdata, bypassing the queue, so they are never
          // retried or timed out.
          txdata(new byte[] { (byte)Flags.ACK, (byte)Flags.FLAG }); // envia o ack

          if (OnDecodePacket != null) OnDecodePacket(endereco, tipo, info);// avisa o receptor
        }
        else {
          txdata(new byte[] { (byte)Flags.NACK, (byte)Flags.FLAG });
        }

      }
      Estado = Estados.TamH;
      testeVivo.Enabled = true;
    }
    #endregion

    #region transmissor
    private void rxFlag(Flags flag) {
      // The receive thread, the timeout and the keep-alive timer (pool threads) and the callers of
      // TransmitePacote all reach the queue and its counters, so each holds the queue's lock.
      lock (FilaTx) {
        if (FilaTx.Count == 0) return;
        Pacote p1 = FilaTx.Peek();
        Comandos tipo = (Comandos)p1.Tipo;
        Enderecos endr = (Enderecos)p1.Origem;

        // A keep-alive that is refused still counts as answered, so it is dequeued instead of
        // resent.
        if (tipo == Comandos.RXTESTEVIVO && flag == Flags.NACK) flag = Flags.ACK;

        if (flag == Flags.NACK) {
          // The sixth NACK drops the packet after five resends, and OnDecodeFlag is not raised.
          if (++NACK_control > 5) AvancaFilaTx();
          else TxPkt();
        }
        else if (flag == Flags.TIMEOUT) {
          // The eleventh timeout drops the packet after ten resends.
          if (++Timeout_control > 10) AvancaFilaTx();
          else TxPkt();
        }
        else {
          AvancaFilaTx();
          // Raised while the lock is held. Monitor locks are re-entrant on the same thread, so a
          // handler may call TransmitePacote.
          if (OnDecodeFlag != null) OnDecodeFlag(flag, tipo, endr);
        }
      }
    }
    private void OnTimeoutEvent(object source, ElapsedEventArgs e) {
      timeout.Enabled = false;
      rxFlag(Flags.TIMEOUT);//lida com o timeout na fila de tx
    }

    /// <summary>
    /// Empties the queue, so nothing is resent. A later TransmitePacote finds the queue empty again
    /// and sends at once.
    /// </summary>
    public void ShutdownTransmitter() {
      timeout.Enabled = false;
      lock (FilaTx) FilaTx.Clear();
    }

    public void TransmitePacote(Comandos tipo, byte[] info, Enderecos origem) {
      lock (FilaTx) {
        FilaTx.Enqueue(new Pacote((byte)tipo, info, (ushort)origem));
        // A send starts only when the queue was empty. Otherwise the packet waits until the head
        // is acknowledged or dropped.
        if (FilaTx.Count == 1)
          TxPkt();
      }
    }

    /// <summary>
    /// Transmite o pacote que está na fila no momento e anexa o timeout
    /// </summary>
    private void TxPkt() {
      // Every caller holds the FilaTx lock.
      if (FilaTx.Count == 0) return;
      Pacote p = FilaTx.Peek();
      ushort i = (ushort)(p.Info == null ? 0 : p.Info.Length);
      // Seven bytes of overhead: length high and low, type, address high and low, checksum, FLAG.
      byte[] pkt = new byte[i + 7]; // cria pacote em vetor

      int j = 0;
      pkt[j++] = (byte)((i & 0xFF00) >> 8);
      pkt[j++] = (byte)(i & 0x0FF);
      pkt[j++] = p.Tipo;
      pkt[j++] = (byte)((p.Origem & 0xFF00) >> 8);
      pkt[j++] = (byte)(p.Origem & 0x0FF);

      if (i != 0) foreach (byte b in p.Info) pkt[j++] = b;

      byte chk = 0;
      foreach (byte b in pkt) chk += b;
      // Makes the whole frame sum to 0 modulo 256. For an empty keep-alive to address 0, the sum
      // is 0x42, so the checksum byte is 256 - 66 = 190 (0xBE). When the sum is already 0, 256
      // casts to 0.
      pkt[j++] = (byte)(256 - chk);
      pkt[j] = (byte)Flags.FLAG;

      txdata(pkt); // transmite o pacote
      timeout.Enabled = true; // aguarda o timeout para reagir caso o remetente sumiu
    }

    /// <summary>
    /// Drops the finished head packet and starts the next one, if any. Clearing the counters first
    /// gives the next packet its full retry budget.
    /// </summary>
    private void AvancaFilaTx() {
      NACK_control = Timeout_control = 0;
      if (FilaTx.Count == 0) return;
      FilaTx.Dequeue();
      if (FilaTx.Count > 0) {
        TxPkt();
      }
    }
    #endregion

    #region auxiliares
    /// <summary>
    /// Big-endian join of two bytes. H = 0x01 and L = 0x2C give 300, and cPortaH(300) = 1 and
    /// cPortaL(300) = 44 split it back.
    /// </summary>
    public static int cPorta(byte H, byte L) {
      return (H & 0xff) << 8 | L & 0xff;
    }
    public static byte cPortaH(int P) {
      return (byte)((P >> 8) & 0xff);
    }
    public static byte cPortaL(int P) {
      return (byte)(P & 0xff);
    }
    #endregion
  }//fim Protocol
  #endregion
}
