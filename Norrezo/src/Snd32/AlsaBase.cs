using System;
using System.Threading;

namespace Norrezo.Snd32 {
    /// <summary>
    /// Opens a PCM device, configures it from a WaveFormat and owns the two alternating buffers.
    /// Subclasses run their loop on thread and stop it through finished.
    /// </summary>
    internal abstract class AlsaBase:IDisposable  {
        protected IntPtr handle;
        protected long bits_per_frame;
        protected AlsaBuffer Ping;
        protected AlsaBuffer Pong;
        protected bool finished = false;
        protected Thread thread = null;

        public AlsaBase(int deviceIndex, WaveFormat format, Alsa.snd_pcm_stream_t direction, int bufferSize) {
            // The format is checked before the device is opened, so an unsupported one leaves no
            // device open.
            Alsa.snd_wave_format fmt = new Alsa.snd_wave_format(format);
            // Opens the device
            if (Alsa.snd_pcm_open(out handle, DeviceName(deviceIndex), direction, 0) < 0)
                throw new Exception(string.Format("Can't open sound device {0}", DeviceName(deviceIndex)));

            // Configures the device
            // Allocates hw params
            IntPtr param;
            // Order matters: any loads the full configuration space, the set calls narrow it,
            // hw_params applies it, and then the block is freed.
            Alsa.snd_pcm_hw_params_alloca(out param);
            //  Sets the configuration for our audio configuration
            Alsa.snd_pcm_hw_params_any(handle, param);
            // Interleaved read/write access is the mode snd_pcm_writei and snd_pcm_readi work
            // with.
            int err = Alsa.snd_pcm_hw_params_set_access(handle, param, Alsa.snd_pcm_access_t.SND_PCM_ACCESS_RW_INTERLEAVED);
            if (err >= 0) err = Alsa.snd_pcm_hw_params_set_format(handle, param, fmt.format);
            if (err >= 0) err = Alsa.snd_pcm_hw_params_set_channels(handle, param, fmt.channels);
            Alsa.snd_pcm_hw_params_set_rate_near(handle, param, ref fmt.rate, 0);
            // Sets all the params
            if (err >= 0) err = Alsa.snd_pcm_hw_params(handle, param);
            // Frees the allocated resources
            Alsa.snd_pcm_hw_params_free(param);
            // A device that refuses the access, format or channel count is closed again.
            if (err < 0) {
                Alsa.snd_pcm_close(handle);
                handle = IntPtr.Zero;
                throw new Exception(string.Format("Sound device {0} refused the format (error {1})", DeviceName(deviceIndex), err));
            }

            // here, bits_per_frame informs the total number of bits per samples
            // in a sound buffer. For example, a 8-bit stereo sample has 16 bits_per_frame,
            // whereas a 16-bit stereo has 32 bits_per_frame.
            long bits = Alsa.snd_pcm_format_physical_width(fmt.format);
            // Physical width includes padding. S24_LE stereo gives 32 * 2 = 64 bits per frame,
            // while S24_3LE stereo gives 24 * 2 = 48.
            bits_per_frame =  bits * fmt.channels;

            // Allocates the two buffers ping and pong
            Ping = new AlsaBuffer(handle, bufferSize, bits_per_frame);
            Pong = new AlsaBuffer(handle, bufferSize, bits_per_frame);
        }
        private  string DeviceName(int deviceIndex) {
            // -1 selects ALSA's default device. Otherwise the high byte is the card and the low
            // byte the device: 0x0102 gives "hw:1,2". Bits above 0xFFFF are ignored.
            if (deviceIndex == -1) 
                return "default";
            else
                // read http://www.alsa-project.org/main/index.php/FramesPeriods
                //  to understand hw:X,Y in ALSA: X is the card number, Y is device number.
                return string.Format("hw:{0},{1}",(deviceIndex & 0xFF00)>> 8, (deviceIndex & 0xFF));
        }

        /// <summary>
        ///     Free all resources
        /// </summary>
        public virtual void Dispose() {
            // finished is set and the worker joined before the buffers and handle are released, so
            // the loop never touches a freed buffer or a closed handle. A second call finds every
            // field cleared.
            try {
                // Release threads
                finished = true;
                if (thread != null) thread.Join();

                // Release the Ping and Pong structures
                if (Ping != null) {
                    try {
                        Ping.Dispose();
                    } finally {Ping = null;}
                }
                if (Pong != null) {
                    try {
                        Pong.Dispose();
                    } finally {Pong = null;}
                }

                // free all ALSA resources
                if (handle != IntPtr.Zero)
                    Alsa.snd_pcm_close(handle);

            } finally {
                // Runs even if a release throws, so a later call does not close the handle again.
                thread = null;
                handle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }
    }  
}
