using System.Threading;

namespace Norrezo.Snd32 {
    internal class WPlayer:AlsaBase, WavePlayer {

        /// <summary>
        /// 1280 bytes per buffer. With 16-bit stereo (32 bits per frame) that is 320 frames.
        /// </summary>
        public WPlayer(int deviceIndex, WaveFormat format) : 
            base(deviceIndex, format, Alsa.snd_pcm_stream_t.SND_PCM_STREAM_PLAYBACK, 1280) {}

        ~WPlayer() {Dispose();}

        /// <summary>
        /// Starts playback
        /// </summary>
        public void Start() {
            thread = new Thread(Play);
            thread.Start();
        }

        public override void Dispose() {
            OnRequestData = null;
            base.Dispose();
        }   

        /// <summary>
        ///     Playback Thread
        /// </summary>
        private void Play() {
            // Pong is filled while Ping plays, then they swap so the freshly filled buffer plays
            // next. The first Ping.Wait returns at once because the event starts signalled.
            while (!finished) {
                if (OnRequestData != null && !finished) {
                    OnRequestData(ref Pong.audioBuffer, ref finished);            
                }
                else { // no callback, fill buffer with zeros
                    // With no callback, silence is written so the device keeps receiving data.
                    for (int i=0; i < Pong.audioBuffer.Length; i++) {
                        Pong.audioBuffer[i] = 0;
                    }
                }
                Ping.Wait(); // wait for play buffer to finish
                AlsaBuffer.Swap(ref Ping, ref Pong); // buffers swap
                Ping.Play(); // starts next playback
            }
            // Cleared before the Dispose below, which would otherwise join this same thread and
            // block forever.
            thread = null;

            if (OnAudioDone != null)
                OnAudioDone();

            Dispose();
        }

        ///
        /// <summary>
        ///     Event fired when player ask for more data to play.
        ///     Should be set before playback.
        /// </summary>
        /// 
        public event AudioEventHandler OnRequestData;

        /// <summary>
        ///     Event fired when player finish play task.
        ///     Playback thread is stopped, and all resources released.
        /// </summary>
        public event AudioPlayerDoneHandler OnAudioDone;     
    }
}
