/*
 * Tests the libraries without the console. Vals is checked for its model table. Protocol is
 * checked for framing, checksum, acknowledgement, retransmission, address filtering and use from
 * many threads. Company is checked for its model list and branding, then come the ALSA format
 * mapping, the sound device and AgendaDB. Protocol instances are joined through their transmit
 * delegates: Feed decodes bytes one at a time, and Recorder collects each transmitted frame. Vals
 * is static, so tests whose decoding depends on the model call Update first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Norrezo;
using Norrezo.Agenda;
using Norrezo.OEM;
using Norrezo.PABX;
using Norrezo.Snd32;
using Xunit;

public class PmodelTests
{
    [Fact]
    public void UpdateSetsTheModelTableAndCapsTheExtensionTotal()
    {
        Vals.Update(Model.XIP220);
        // For XIP220, the total of 132 is 32 extensions plus 100 IP extensions.
        Assert.Equal(new int[] { 32, 100, 46, 60, 10, 132 }, new int[] { Vals.NRamais, Vals.NRamaisIP, Vals.NTroncos, Vals.NTroncosVoIP, Vals.NPlacas, Vals.NRamaisTotal });
        Vals.Update(Model.XIP270);
        Assert.Equal(201, Vals.NRamaisTotal);
        Vals.Update(Model.XIP500);
        Assert.Equal(372, Vals.NRamaisTotal);
        Assert.False(Vals.getVoip(Model.XT320));
    }

    /// <summary>Frames what a Protocol transmits as a list of byte arrays.</summary>
    static Protocol Recorder(List<byte[]> sent) { return new Protocol(b => { lock (sent) sent.Add(b); }); }

    static void Feed(Protocol p, byte[] b) { foreach (byte x in b) p.Decode(x); }

    [Fact]
    public void PacketCrossesALinkAndIsAcknowledged()
    {
        Vals.Update(Model.XIP220);
        Protocol a = null, b = null;
        // Each side's output is fed into the other's decoder, so the packet reaches b and b's
        // acknowledgement reaches a.
        a = new Protocol(x => Feed(b, x));
        b = new Protocol(x => Feed(a, x));
        byte[] got = null; Protocol.Flags ack = Protocol.Flags.TIMEOUT;
        b.OnDecodePacket += (e, t, i) => got = i;
        a.OnDecodeFlag += (f, t, e) => ack = f;
        a.TransmitePacote(Protocol.Comandos.TXIDPABX, new byte[] { 220, 7 }, (Protocol.Enderecos)5);
        Assert.Equal(new byte[] { 220, 7 }, got);
        Assert.Equal(Protocol.Flags.ACK, ack);
    }

    [Fact]
    public void ChecksumMakesTheFrameSumToZero()
    {
        var sent = new List<byte[]>();
        Protocol p = Recorder(sent);
        p.TransmitePacote(Protocol.Comandos.RXPEDREFRESH, new byte[] { 0x30 }, (Protocol.Enderecos)2);
        byte[] f = sent[0];
        // The frames here hold 0, the info length, the command, the address high then low, the
        // info, a checksum and 0xFE. For 1 + 0x1C + 2 + 0x30 = 79, the checksum is 256 − 79 = 177.
        Assert.Equal(new byte[] { 0, 1, 0x1C, 0, 2, 0x30 }, f.Take(6).ToArray());
        Assert.Equal(0, f.Take(f.Length - 1).Sum(x => x) % 256);
        Assert.Equal(0xFE, f[f.Length - 1]);
    }

    [Fact]
    public void BadChecksumIsNackedAndGoodFrameAcked()
    {
        Vals.Update(Model.XIP220);
        var sent = new List<byte[]>();
        Protocol p = Recorder(sent);
        int packets = 0;
        p.OnDecodePacket += (e, t, i) => packets++;
        // 0x00 is a wrong checksum and draws 0xFC 0xFE. The correct one, 256 − 51 = 205, draws
        // 0xFB 0xFE, and only that frame raises OnDecodePacket.
        Feed(p, new byte[] { 0, 1, 0x1F, 0, 3, 0x10, 0x00, 0xFE });
        Assert.Equal(new byte[] { 0xFC, 0xFE }, sent.Last());
        byte chk = (byte)(256 - (1 + 0x1F + 3 + 0x10));
        Feed(p, new byte[] { 0, 1, 0x1F, 0, 3, 0x10, chk, 0xFE });
        Assert.Equal(new byte[] { 0xFB, 0xFE }, sent.Last());
        Assert.Equal(1, packets);
    }

    [Fact]
    public void AddressFilterDropsAddressesBeyondTheExtensionsButBroadcast()
    {
        Vals.Update(Model.XIP220);
        var sent = new List<byte[]>();
        Protocol p = Recorder(sent);
        var seen = new List<Protocol.Enderecos>();
        p.OnDecodePacket += (e, t, i) => seen.Add(e);
        // Address 133 is one past XIP220's 132 extensions and is dropped. 0xFFFF decodes as
        // BROADCAST, with checksum 256 − (541 & 0xFF) = 227. Only one frame is sent back for the
        // two.
        Feed(p, new byte[] { 0, 0, 0x1F, 0, 133, (byte)(256 - 0x1F - 133), 0xFE });
        Feed(p, new byte[] { 0, 0, 0x1F, 0xFF, 0xFF, (byte)(256 - ((0x1F + 0xFF + 0xFF) & 0xFF)), 0xFE });
        Assert.Equal(Protocol.Enderecos.BROADCAST, Assert.Single(seen));
        Assert.Single(sent);
    }

    [Fact]
    public void NackRetransmitsAndTheSixthDropsThePacket()
    {
        var sent = new List<byte[]>();
        Protocol p = Recorder(sent);
        var flags = new List<Protocol.Flags>();
        p.OnDecodeFlag += (f, t, e) => flags.Add(f);
        // The second packet waits in the queue until the first is resolved.
        p.TransmitePacote(Protocol.Comandos.RXPEDREFRESH, null, 0);
        p.TransmitePacote(Protocol.Comandos.RXPEDATIVARMESAPC, null, 0);
        // Five 0xFC replies make five retransmissions, six copies of the first packet in all.
        for (int i = 0; i < 5; i++) Feed(p, new byte[] { 0xFC, 0xFE });
        Assert.Equal(6, sent.Count);
        Assert.All(sent, f => Assert.Equal((byte)Protocol.Comandos.RXPEDREFRESH, f[2]));
        // The sixth 0xFC drops the first packet and sends the queued one. The dropped packet
        // raises no flag, so the later 0xFB yields the only flag, ACK.
        Feed(p, new byte[] { 0xFC, 0xFE });
        Assert.Equal((byte)Protocol.Comandos.RXPEDATIVARMESAPC, sent.Last()[2]);
        Feed(p, new byte[] { 0xFB, 0xFE });
        Assert.Equal(Protocol.Flags.ACK, Assert.Single(flags));
    }

    [Fact]
    public void PacketsQueuedFromSeveralThreadsWhileAcksArriveAreEachSentOnce()
    {
        // Repeated 20 times so that races between senders and the acknowledging thread have many
        // chances to show.
        for (int round = 0; round < 20; round++)
        {
            var frames = new System.Collections.Concurrent.BlockingCollection<byte[]>();
            Protocol p = new Protocol(b => frames.Add(b));
            var seen = new List<int>();
            Exception erro = null;
            new Thread(() => {
                try
                {
                    foreach (byte[] f in frames.GetConsumingEnumerable())
                    {
                        // Acknowledgements are two bytes, so only 9-byte frames are packets; bytes
                        // 5 and 6 carry the value i.
                        if (f.Length == 9) lock (seen) seen.Add(f[5] << 8 | f[6]);
                        Feed(p, new byte[] { 0xFB, 0xFE });
                    }
                }
                catch (Exception e) { erro = e; }
            }) { IsBackground = true }.Start();
            System.Threading.Tasks.Parallel.For(0, 2000, i => p.TransmitePacote(Protocol.Comandos.RXPEDREFRESH, new byte[] { (byte)(i >> 8), (byte)i }, 0));
            // The wait result is not asserted; the Equal below catches any packet that was lost or
            // sent twice.
            MesaFixture.WaitFor(() => { lock (seen) return seen.Count >= 2000 || erro != null; });
            // Ends the consumer thread's enumeration.
            frames.CompleteAdding();
            Assert.Null(erro);
            lock (seen) Assert.Equal(Enumerable.Range(0, 2000), seen.OrderBy(x => x));
        }
    }
}

public class OemTests
{
    [Fact]
    public void ListOrderMapsTheComboBoxBackToTheModelAndAllowsOnlyItsId()
    {
        ComboBox cb = new ComboBox();
        Company.SetupModels(cb, Model.XIP220GIGAL);
        // The list holds 15 models, and the given model selects its display name.
        Assert.Equal(15, cb.Items.Count);
        Assert.Equal("XIP-220 Plus CPE", cb.SelectedItem);
        Assert.Equal(Model.XIP220GIGAL, Company.SelectModel(cb.SelectedIndex));
        // An index of -1 maps to XIP270, and an unknown model leaves nothing selected.
        Assert.Equal(Model.XIP270, Company.SelectModel(-1));
        Company.SetupModels(cb, (Model)99);
        Assert.Equal(-1, cb.SelectedIndex);

        // Entry 4 is XIP220, which allows only its own PABX id.
        Vals.Update(Company.SelectModel(4));
        Assert.Equal("XIP220", Company.GetModelName());
        Assert.True(Company.AllowId(Protocol.PabxIds.PABXXIP220));
        Assert.False(Company.AllowId(Protocol.PabxIds.PABXXIP500));
        Assert.False(Company.AllowId(Protocol.PabxIds.PABXSIP250));
        Assert.NotNull(Company.Logo);
    }
}

public class PlatformTests
{
    [Fact]
    public void SampleWidthMapsToTheAlsaFormat()
    {
        // 8 bits map to U8, and 16 and 32 to the signed little-endian formats. 24 bits in 3 bytes
        // map to S24_3LE. A BlockAlign of 8 over two channels gives 4 bytes per sample and so
        // S24_LE, and 12 bits throws.
        Assert.Equal(Alsa.snd_pcm_format_t.SND_PCM_FORMAT_U8, new Alsa.snd_wave_format(new WaveFormat(1, 8000, 8)).format);
        Assert.Equal(Alsa.snd_pcm_format_t.SND_PCM_FORMAT_S16_LE, new Alsa.snd_wave_format(new WaveFormat(2, 8000, 16)).format);
        Assert.Equal(Alsa.snd_pcm_format_t.SND_PCM_FORMAT_S24_3LE, new Alsa.snd_wave_format(new WaveFormat(2, 8000, 24)).format);
        Assert.Equal(Alsa.snd_pcm_format_t.SND_PCM_FORMAT_S24_LE, new Alsa.snd_wave_format(new WaveFormat(2, 8000, 24) { BlockAlign = 8 }).format);
        Assert.Equal(Alsa.snd_pcm_format_t.SND_PCM_FORMAT_S32_LE, new Alsa.snd_wave_format(new WaveFormat(1, 8000, 32)).format);
        Assert.Throws<Exception>(() => new Alsa.snd_wave_format(new WaveFormat(1, 8000, 12)));
    }

    [Fact]
    public void SoundIsPlayedAndRecordedOnTheAlsaDevice()
    {
        string home = Helpers.TempDir();
        // ALSA reads ~/.asoundrc, so pointing HOME at this folder makes its copied configuration
        // the one in use. The test expects played bytes in alsa-out.raw and recorded bytes from
        // alsa-in.raw.
        File.Copy(Path.Combine(Helpers.Root, "stubs", "alsa", "asoundrc"), home + ".asoundrc");
        byte[] input = new byte[40000];
        // A fixed seed makes the 40000 input bytes the same on every run.
        new Random(1).NextBytes(input);
        File.WriteAllBytes(home + "alsa-in.raw", input);
        Environment.SetEnvironmentVariable("HOME", home);
        WaveFormat fmt = new WaveFormat(1, 8000, 16);

        int calls = 0;
        var done = new ManualResetEvent(false);
        WavePlayer player = Platform.CreatePlayer(-1, fmt);
        // Every buffer is filled with 0x55, and the third call ends playback.
        player.OnRequestData += (ref byte[] b, ref bool fin) => { for (int i = 0; i < b.Length; i++) b[i] = 0x55; fin = ++calls == 3; };
        player.OnAudioDone += () => done.Set();
        player.Start();
        Assert.True(done.WaitOne(10000));
        // Polls up to 50 × 100 ms for the played bytes to reach the output file.
        for (int i = 0; i < 50 && !File.ReadAllBytes(home + "alsa-out.raw").Contains((byte)0x55); i++) Thread.Sleep(100);
        Assert.Contains((byte)0x55, File.ReadAllBytes(home + "alsa-out.raw"));

        var rec = new MemoryStream();
        done.Reset();
        WaveRecorder recorder = Platform.CreateRecorder(-1, fmt);
        // Takes one buffer and stops, so only its start, 16384 bytes, is compared with the input.
        recorder.OnDataReady += (ref byte[] b, ref bool fin) => { rec.Write(b, 0, b.Length); fin = true; done.Set(); };
        recorder.Start();
        Assert.True(done.WaitOne(10000));
        recorder.Dispose();
        Assert.Equal(input.Take(16384), rec.ToArray().Take(16384));
        // A device that is not there is refused when it is asked for.
        Assert.ThrowsAny<Exception>(() => Platform.CreatePlayer(0x0909, fmt));
    }

    [Fact]
    public void AgendaDBFindAddChangeRemoveReachTheFile()
    {
        // The data folder does not exist yet; Save must create it.
        string file = Helpers.TempDir() + "data/A01.xml";
        AgendaDB a = new AgendaDB(file);
        a.Create();
        Assert.True(a.IsCreated);
        a.AddItem("Ana", "5511999990000");
        // The two adds get keys 1 and 2 and are saved at once, so a second instance sees them.
        a.AddItem("Bia", "3333");
        AgendaDB b = new AgendaDB(file);
        b.Create();
        Assert.Equal("Ana", b.Find("5511999990000"));
        Assert.Equal("", b.Find("1234"));
        string[] bia = b.Items("Bi").Single();
        Assert.Equal(new[] { "2", "Bia", "3333" }, bia);
        b.ChangeItem(2, "Bea", "4444");
        // After key 2 is changed and key 1 removed, a third instance loads only the changed entry.
        b.RemoveItem(1);
        AgendaDB c = new AgendaDB(file);
        c.Create();
        Assert.Equal(new[] { "Bea" }, c.Items("").Select(i => i[1]));
        Assert.Equal("Bea", c.Find("4444"));
    }
}
