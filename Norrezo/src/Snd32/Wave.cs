using System;

namespace Norrezo.Snd32 {
    /// <summary>
    /// Layout of the samples: channels, frames per second, bits per sample and bytes per frame.
    /// </summary>
    public class WaveFormat {
        public int Channels;
        public int FrameRate;
        public int Bps;
        public int BlockAlign;

        public WaveFormat(int channels, int frameRate, int bps) {
            Channels = channels;
            FrameRate = frameRate;
            Bps = bps;
            BlockAlign = channels * ((bps + 7) / 8);
        }
    }

    /// <summary>
    /// Buffer to fill (player) or filled (recorder); setting finished ends the loop.
    /// </summary>
    public delegate void AudioEventHandler(ref byte[] buffer, ref bool finished);
    public delegate void AudioPlayerDoneHandler();

    public interface WavePlayer : IDisposable {
        void Start();
        event AudioEventHandler OnRequestData;
        event AudioPlayerDoneHandler OnAudioDone;
    }

    public interface WaveRecorder : IDisposable {
        void Start();
        event AudioEventHandler OnDataReady;
    }
}
