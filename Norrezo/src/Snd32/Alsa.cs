/*
 * Declares P/Invoke bindings to the ALSA PCM functions and the enums they take. It also holds a
 * small format record that turns the program's WaveFormat into an ALSA sample format, channel
 * count and rate. Callers open a device and allocate a hardware-parameter block with
 * snd_pcm_hw_params_alloca. They then fill in and apply that block before any read or write, and
 * free it and later close the handle. Almost every native call returns a negative error code on
 * failure, which the caller must check.
 */
using System;
using System.Runtime.InteropServices;

namespace Norrezo.Snd32 {

    /// <summary>
    /// Wraps the C library binding for ALSA.
    /// </summary>
    internal static class Alsa {
        /// <summary>
        /// Library name that every DllImport in this class loads from.
        /// </summary>
        private const string asound = "asound.so";

        /// <summary>
        /// The values must match ALSA's own numbering, since they are passed as plain integers to
        /// snd_pcm_open.
        /// </summary>
        internal enum snd_pcm_stream_t
        {   
            SND_PCM_STREAM_PLAYBACK = 0,
            SND_PCM_STREAM_CAPTURE,
            /// <summary>
            /// An alias for CAPTURE, not a third stream kind.
            /// </summary>
            SND_PCM_STREAM_LAST = SND_PCM_STREAM_CAPTURE,        
        }

        /// <summary>
        /// Only RW_INTERLEAVED is used, which is the access mode snd_pcm_writei and snd_pcm_readi
        /// work with.
        /// </summary>
        internal enum snd_pcm_access_t
        {         
            SND_PCM_ACCESS_MMAP_INTERLEAVED = 0,
            SND_PCM_ACCESS_MMAP_NONINTERLEAVED,
            SND_PCM_ACCESS_MMAP_COMPLEX,
            SND_PCM_ACCESS_RW_INTERLEAVED,     
            SND_PCM_ACCESS_RW_NONINTERLEAVED,   
            SND_PCM_ACCESS_LAST = SND_PCM_ACCESS_RW_NONINTERLEAVED,
        }
        
        /// <summary>
        /// Members without a value count up from the one before, so GSM is 24. SPECIAL is set to 31
        /// explicitly, leaving 25 to 30 unused, and S24_3LE restarts at 32. Inserting a member
        /// would shift every implicit value after it.
        /// </summary>
        internal enum snd_pcm_format_t
        {
            SND_PCM_FORMAT_UNKNOWN = -1,
                SND_PCM_FORMAT_S8 = 0,
                SND_PCM_FORMAT_U8,
                SND_PCM_FORMAT_S16_LE,
                SND_PCM_FORMAT_S16_BE,
                SND_PCM_FORMAT_U16_LE,
                SND_PCM_FORMAT_U16_BE,
                SND_PCM_FORMAT_S24_LE,
                SND_PCM_FORMAT_S24_BE,
                SND_PCM_FORMAT_U24_LE,
                SND_PCM_FORMAT_U24_BE,
                SND_PCM_FORMAT_S32_LE,
                SND_PCM_FORMAT_S32_BE,
                SND_PCM_FORMAT_U32_LE,
                SND_PCM_FORMAT_U32_BE,
                SND_PCM_FORMAT_FLOAT_LE,
                SND_PCM_FORMAT_FLOAT_BE,
                SND_PCM_FORMAT_FLOAT64_LE,
                SND_PCM_FORMAT_FLOAT64_BE,
                SND_PCM_FORMAT_IEC958_SUBFRAME_LE,
                SND_PCM_FORMAT_IEC958_SUBFRAME_BE,
                SND_PCM_FORMAT_MU_LAW,
                SND_PCM_FORMAT_A_LAW,
                SND_PCM_FORMAT_IMA_ADPCM,
                SND_PCM_FORMAT_MPEG,
                SND_PCM_FORMAT_GSM,
                SND_PCM_FORMAT_SPECIAL = 31,
                SND_PCM_FORMAT_S24_3LE = 32,
                SND_PCM_FORMAT_S24_3BE,
                SND_PCM_FORMAT_U24_3LE,
                SND_PCM_FORMAT_U24_3BE,
                SND_PCM_FORMAT_S20_3LE,
                SND_PCM_FORMAT_S20_3BE,
                SND_PCM_FORMAT_U20_3LE,
                SND_PCM_FORMAT_U20_3BE,
                SND_PCM_FORMAT_S18_3LE,
                SND_PCM_FORMAT_S18_3BE,
                SND_PCM_FORMAT_U18_3LE,
                SND_PCM_FORMAT_U18_3BE,
                SND_PCM_FORMAT_LAST = SND_PCM_FORMAT_U18_3BE,
                /// <summary>
                /// Suffix-free aliases equal the little-endian members, so SND_PCM_FORMAT_S16 is 2.
                /// </summary>
                SND_PCM_FORMAT_S16 = SND_PCM_FORMAT_S16_LE,
                SND_PCM_FORMAT_U16 = SND_PCM_FORMAT_U16_LE,
                SND_PCM_FORMAT_S24 = SND_PCM_FORMAT_S24_LE,
                SND_PCM_FORMAT_U24 = SND_PCM_FORMAT_U24_LE,
                SND_PCM_FORMAT_S32 = SND_PCM_FORMAT_S32_LE,
                SND_PCM_FORMAT_U32 = SND_PCM_FORMAT_U32_LE,
                SND_PCM_FORMAT_FLOAT = SND_PCM_FORMAT_FLOAT_LE,
                SND_PCM_FORMAT_FLOAT64 = SND_PCM_FORMAT_FLOAT64_LE,
                SND_PCM_FORMAT_IEC958_SUBFRAME = SND_PCM_FORMAT_IEC958_SUBFRAME_LE,
        }      

        /// <summary>
        /// The three values handed to the hw_params setters. rate is a field so it can go by ref to
        /// snd_pcm_hw_params_set_rate_near and receive the rate the device chose.
        /// </summary>
        internal class snd_wave_format
        {
            public snd_pcm_format_t format;
            public uint channels;
            public uint rate;

            public snd_wave_format () {}
            public snd_wave_format (snd_pcm_format_t fmt, uint chn, uint rte)
            {
                format = fmt;
                channels = chn;
                rate = rte;
            }
            /// <summary>
            /// Picks the ALSA format from the bits per sample: 8-bit unsigned, and wider widths
            /// signed little-endian.
            /// </summary>
            public snd_wave_format (WaveFormat fmt)
            {
                channels = (uint)fmt.Channels;
                rate = (uint)fmt.FrameRate;
                switch (fmt.Bps)
                {
                    case 8: format = snd_pcm_format_t.SND_PCM_FORMAT_U8; break;
                    case 16: format = snd_pcm_format_t.SND_PCM_FORMAT_S16_LE; break;
                    case 24: 
                        // BlockAlign / Channels gives the bytes each sample takes. For example,
                        // stereo with BlockAlign 6 gives 3, which means packed S24_3LE. BlockAlign
                        // 8 gives 4, which means S24_LE in a 4-byte slot.
                        if ((fmt.BlockAlign/fmt.Channels) == 3)
                        {
                            format = snd_pcm_format_t.SND_PCM_FORMAT_S24_3LE;
                            break;
                        }
                        format = snd_pcm_format_t.SND_PCM_FORMAT_S24_LE;
                    break;
                    case 32: format = snd_pcm_format_t.SND_PCM_FORMAT_S32_LE; break;
                    // Any other width throws here, before AlsaBase opens a device.
                    default:
                        throw new Exception (string.Format("Can't play WAVE files with sample {0} bits wide", fmt.Bps));
                }
            }
        }

        /// <summary>
        /// Writes the handle through pcm and returns 0 or a negative error.
        /// </summary>
        [DllImport(asound)]  
        public static extern int snd_pcm_open(out IntPtr pcm, string name, snd_pcm_stream_t stream, int mode);
    
        [DllImport(asound)]       
        public static extern void snd_pcm_close(IntPtr pcm);   
    
        /*
     * Simple snd_pcm handling
     */
        [DllImport(asound)]
        public static extern int snd_pcm_hw_params_sizeof();

        [DllImport(asound)]
        public static extern int snd_pcm_hw_params_any(IntPtr pcm, IntPtr par);

        [DllImport(asound)]
        public static extern int snd_pcm_hw_params_set_access(IntPtr pcm, IntPtr par, snd_pcm_access_t access);

        [DllImport(asound)]
        public static extern int snd_pcm_hw_params_set_format(IntPtr pcm, IntPtr par, snd_pcm_format_t val);

        [DllImport(asound)]
        public static extern int snd_pcm_hw_params_set_channels(IntPtr pcm, IntPtr par, uint val);

        /// <summary>
        /// Takes the rate nearest to val and writes the chosen rate back into it.
        /// </summary>
        [DllImport(asound)]
        public static extern int snd_pcm_hw_params_set_rate_near(IntPtr pcm, IntPtr par, ref uint val, int dir);

        /// <summary>
        /// Installs the filled parameters on the device; transfers need this first.
        /// </summary>
        [DllImport(asound)]
        public static extern int snd_pcm_hw_params(IntPtr pcm, IntPtr par);

        /// <summary>
        /// Bits one sample occupies in memory, for example 24 for S24_3LE and 32 for S24_LE.
        /// </summary>
        [DllImport(asound)]
        public static extern int snd_pcm_format_physical_width(snd_pcm_format_t format);

        /// <summary>
        /// size counts frames, not bytes. The result is the number of frames written or a negative
        /// error.
        /// </summary>
        [DllImport(asound)]
        public static extern Int64 snd_pcm_writei(IntPtr pcm, IntPtr buffer, int size);

        [DllImport(asound)]
        public static extern int snd_pcm_drain(IntPtr pcm);

        [DllImport(asound)]
        public static extern Int64 snd_pcm_readi(IntPtr pcm, IntPtr buffer, int size);

        /// <summary>
        /// timeout is in milliseconds.
        /// </summary>
        [DllImport(asound)]
        public static extern int snd_pcm_wait(IntPtr pcm, int timeout);

        /// <summary>
        /// Brings the device back after an underrun, overrun or suspend (err is the negative
        /// result of the failed transfer); 0 when it did, else the error.
        /// </summary>
        [DllImport(asound)]
        public static extern int snd_pcm_recover(IntPtr pcm, int err, int silent);

        // Since alloca cannot be a DLLImport, let's implement our own.
        public static void snd_pcm_hw_params_alloca(out IntPtr ptr) {             
            // Sizes the opaque parameter block from the library itself, on the unmanaged heap, so
            // it must be released with snd_pcm_hw_params_free.
            ptr = Marshal.AllocHGlobal(snd_pcm_hw_params_sizeof());
        }

        /// <summary>
        /// Only for pointers obtained from snd_pcm_hw_params_alloca.
        /// </summary>
        public static void snd_pcm_hw_params_free(IntPtr ptr) {             
            Marshal.FreeHGlobal(ptr);
        }

    }

}
