// Example: the three libraries as their callers use them.
//   mono Example.exe [play.wav] [record.wav]
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Norrezo;
using Norrezo.OEM;
using Norrezo.PABX;
using Norrezo.Snd32;

/// <summary>
/// Runs the model table, a linked pair of Protocol instances, the branding calls and then audio
/// playback and recording, one after another.
/// </summary>
static class Example
{
    static void Main(string[] args)
    {
        // The first argument names the file to play and the second the file to record into; both
        // have defaults when omitted.
        string play = args.Length > 0 ? args[0] : "tone.wav", record = args.Length > 1 ? args[1] : "record.wav";

        // pmodel: the model table
        Vals.Update(Model.XIP220);
        Console.WriteLine("Vals {0}: {1} extensions + {2} IP = {3}, {4} trunks + {5} VoIP, {6} boards",
            Vals.Pabx, Vals.NRamais, Vals.NRamaisIP, Vals.NRamaisTotal, Vals.NTroncos, Vals.NTroncosVoIP, Vals.NPlacas);

        // pmodel: two ends of a link, each one's transmitter feeding the other's decoder
        Protocol a = null, b = null;
        // a and b start as null so that each lambda can capture the other. Each frame one side
        // transmits is fed byte by byte into the other side's Decode, so B decodes A's packet and
        // A decodes whatever B sends back.
        a = new Protocol(bytes => { foreach (byte x in bytes) b.Decode(x); });
        b = new Protocol(bytes => { foreach (byte x in bytes) a.Decode(x); });
        b.OnDecodePacket += (addr, cmd, info) => Console.WriteLine("B received {0} from {1:X4}: {2}", cmd, (int)addr, BitConverter.ToString(info));
        a.OnDecodeFlag += (flag, cmd, addr) => Console.WriteLine("A got {0} for {1}", flag, cmd);
        a.TransmitePacote(Protocol.Comandos.RXPEDREFRESH, new byte[] { 1, 2, 3 }, Protocol.Enderecos.BROADCAST);

        // oem: branding and the model list
        ComboBox cb = new ComboBox();
        Company.SetupModels(cb, Model.XIP220);
        // SelectModel turns the combo index back into a model, and Vals is updated so that
        // GetModelName reports that model.
        Vals.Update(Company.SelectModel(cb.SelectedIndex));
        Console.WriteLine("Company: {0} models, selected {1} ({2}), AllowId XIP220 {3}, XIP500 {4}",
            cb.Items.Count, cb.SelectedItem, Company.GetModelName(),
            Company.AllowId(Protocol.PabxIds.PABXXIP220), Company.AllowId(Protocol.PabxIds.PABXXIP500));

        // platform: play a WAV file, then record two seconds into another
        WaveFormat fmt = new WaveFormat(1, 8000, 16);
        // When the file is missing, a one-second 440 Hz tone is written first so there is always
        // something to play.
        if (!File.Exists(play))
            WriteWav(play, fmt, Tone(fmt, 1));
        byte[] pcm = File.ReadAllBytes(play);
        // Skips the 44-byte header of the kind WriteWav produces: 12 bytes of RIFF header, a
        // 24-byte fmt chunk and the 8-byte data chunk header.
        int pos = 44;
        ManualResetEvent done = new ManualResetEvent(false);
        WavePlayer player = Platform.CreatePlayer(-1, fmt);
        player.OnRequestData += (ref byte[] buf, ref bool finished) => {
            // n is clamped between 0 and the bytes left. The buffer is cleared first, so a short
            // final buffer is padded with zeros, and finished is set once every byte has been
            // handed over.
            int n = Math.Max(0, Math.Min(buf.Length, pcm.Length - pos));
            Array.Clear(buf, 0, buf.Length);
            Array.Copy(pcm, pos, buf, 0, n);
            pos += n;
            finished = pos >= pcm.Length;
        };
        player.OnAudioDone += () => done.Set();
        player.Start();
        // Waits at most ten seconds and ignores the result, so the program goes on even if
        // OnAudioDone never fires.
        done.WaitOne(10000);
        Console.WriteLine("Played {0} bytes of {1}", pcm.Length - 44, play);

        MemoryStream rec = new MemoryStream();
        done.Reset();
        WaveRecorder recorder = Platform.CreateRecorder(-1, fmt);
        recorder.OnDataReady += (ref byte[] buf, ref bool finished) => {
            rec.Write(buf, 0, buf.Length);
            // Stops after two seconds of audio; with a BlockAlign of 2, that is 2 × 8000 × 2 =
            // 32000 bytes. The last buffer is written whole, so the file can be longer.
            if (rec.Length >= 2 * fmt.FrameRate * fmt.BlockAlign) { finished = true; done.Set(); }
        };
        recorder.Start();
        done.WaitOne(10000);
        recorder.Dispose();
        WriteWav(record, fmt, rec.ToArray());
        Console.WriteLine("Recorded {0} bytes into {1}", rec.Length, record);
        // Ends the process outright, whatever audio threads are still running.
        Environment.Exit(0);
    }

    static byte[] Tone(WaveFormat f, int seconds)
    {
        // Assumes 16-bit mono at two bytes per sample, so one second at 8000 Hz is 16000 bytes.
        byte[] d = new byte[seconds * f.FrameRate * 2];
        for (int i = 0; i < d.Length / 2; i++)
        {
            // A 440 Hz sine with a peak of 8000, well inside the 16-bit range.
            short s = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / f.FrameRate));
            // Writes the sample in little-endian order, low byte first.
            d[2 * i] = (byte)s; d[2 * i + 1] = (byte)(s >> 8);
        }
        return d;
    }

    static void WriteWav(string file, WaveFormat f, byte[] data)
    {
        using (BinaryWriter w = new BinaryWriter(File.Create(file)))
        {
            // The RIFF size counts everything after its own 8 bytes: 4 for WAVE, 24 for the fmt
            // chunk and 8 for the data header, that is 36, plus the data.
            w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVEfmt ".ToCharArray());
            // The fmt chunk is 16 bytes long, and format tag 1 marks plain PCM.
            w.Write(16); w.Write((short)1); w.Write((short)f.Channels); w.Write(f.FrameRate);
            // The byte rate is FrameRate × BlockAlign.
            w.Write(f.FrameRate * f.BlockAlign); w.Write((short)f.BlockAlign); w.Write((short)f.Bps);
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
        }
    }
}
