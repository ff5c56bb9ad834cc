using System.Threading;

namespace Norrezo.Snd32 {
    /// <summary>
    /// Wave Recorder implementation Classe to capture audio on Linux based machines
    /// 
    /// </summary>

    internal class WRecorder:AlsaBase, WaveRecorder {

        /// <summary>
        /// 16384 bytes per buffer. With 16-bit mono that is 8192 frames.
        /// </summary>
        public WRecorder(int deviceIndex, WaveFormat format) : 
            base(deviceIndex, format, Alsa.snd_pcm_stream_t.SND_PCM_STREAM_CAPTURE, 16384) {}


        ~WRecorder() {Dispose();}

        /// <summary>
        /// Starts recording
        /// </summary>
        public void Start() {
            thread = new Thread(Record);
            thread.Start();
        }

        /// <summary>
        /// Free all resources
        /// </summary>
        public override void Dispose() {
            OnDataReady = null;
            base.Dispose();
        }

        /// recording loop
        private void Record() {
            // The first capture starts before the loop, because each iteration waits on Ping
            // before starting the next one.
            Ping.Record(); // starts first ping
            while (!finished) {
                Ping.Wait(); // wait for all sound to be captured
                AlsaBuffer.Swap(ref Ping, ref Pong); // swap buffers
                // A batch cut short by a device error is not handed on, and recording ends.
                if (Pong.Failed) break;
                Ping.Record(); // starts recording next batch
                // Pong holds the finished batch while Ping records the next. The handler can set
                // finished to end the loop.
                if (OnDataReady != null) OnDataReady(ref Pong.audioBuffer, ref finished); // process current batch
            }
            thread = null;
        }

        /// <summary>
        /// Event thrown whenever a recording step is done and buffer is available.
        /// Should be set before recording.
        /// </summary>
        public event AudioEventHandler OnDataReady;
    }
}
