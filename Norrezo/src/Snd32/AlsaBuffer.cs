using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Norrezo.Snd32 {

    /// <summary>
    ///  Auxiliary class to allocate buffers with pinned memory.
    ///  This class is completely unsafe, and should be used locally.
    /// </summary>
    internal class AlsaBuffer:IDisposable  {
        private IntPtr device;
        /// <summary>
        /// databuffer stays pinned for this object's lifetime so data can be passed to ALSA.
        /// audioBuffer is the managed copy callers read and write, copied to or from data around
        /// each native call.
        /// </summary>
        private byte[] databuffer;
        private GCHandle dataHandle;
        private IntPtr data;
        public byte[] audioBuffer;
        private long bits_per_frame; 

        private Thread thread = null; // work thread
        /// <summary>
        /// Starts signalled, so Wait on a buffer that has not yet played or recorded returns at
        /// once.
        /// </summary>
        private AutoResetEvent resetEvent = new AutoResetEvent(true);
        /// <summary>
        /// Set when the last recording ended on an error the device could not recover from, so
        /// audioBuffer does not hold a whole batch.
        /// </summary>
        public bool Failed;

        // Class constructor
        public AlsaBuffer(IntPtr dev, int size, long bpf) {
            device = dev;
            bits_per_frame = bpf;
            databuffer = new byte[size];
            // allocates a second buffer to copy data to. That's necessary because 
            // both reading and writing to sound cards are asynchronous events (device driver callbacks)
            audioBuffer = new byte[size];
            // gets hold of buffer pinned address
            dataHandle = GCHandle.Alloc(databuffer, GCHandleType.Pinned);
            data = dataHandle.AddrOfPinnedObject();
        }
        // destructor
        ~AlsaBuffer() {
            Dispose();
        }
        // release pinned memory
        public void Dispose() {
            // The worker is joined before unpinning, so no native call runs on released memory.
            // The IsAllocated check skips the free on a second call.
            if (thread != null) 
                thread.Join();
            if (dataHandle.IsAllocated)
                dataHandle.Free();
            data = IntPtr.Zero;
            // destroys wait event handle
            resetEvent.Close();

            GC.SuppressFinalize(this);
        }
        // buffers size
        public int Size {
            get {return databuffer.Length;}
        }
        // data address of pinned memory
        public IntPtr Data {
            get {return data;}
        }
        // wait until the buffer is full filled
        public void Wait() {
            // Blocks until the running Play or Record worker sets the event, including when it
            // exits early.
            resetEvent.WaitOne();
        }
        // start play this buffer in a new thread.
        // uses a trick on delegates to pass data
        // to corresponding driver functions
        public void Play() {
            lock (this) { // ensures nothing will change overlap the next statements
                // Reset before the worker starts, so a Wait issued right after Play blocks until
                // this transfer ends.
                resetEvent.Reset();
                thread = new Thread( () => {
                    try {
                        // fills ALSA buffer
                        int frames = (int)(audioBuffer.Length * 8 / bits_per_frame);
                        int bytes = 0;
                        int pos = 0;
                        while (frames > 0) {
                            // Since data address is pinned, there's no need to
                            // update this address whenever audiobuffer is updated
                            Marshal.Copy(audioBuffer, pos, data, (audioBuffer.Length - pos));               
                            
                            // The result counts frames, not bytes. A negative value (an underrun)
                            // recovers the device and writes again; one that can't be recovered
                            // ends the worker, and the finally block still releases any waiter.
                            bytes  = (int)Alsa.snd_pcm_writei(device, data, frames);
                            if (bytes < 0 && (bytes = Alsa.snd_pcm_recover(device, bytes, 1)) < 0) return; // writing failed, exit thread
                            
                            frames -= bytes; // remove number of frames written
                            // Frames back to bytes: 100 frames at 32 bits per frame advance pos by
                            // 400.
                            pos += (int)(bytes*bits_per_frame/8); // almost the size of buffer
                        }
                    } finally {
                        // Set in finally so Wait never blocks forever after an exception or an
                        // early return.
                        resetEvent.Set();
                    }
                });
                thread.Start();
            }
        }
        // starts recording samples in a new thread
        public void Record() {
            lock (this) {
                resetEvent.Reset();
                Failed = false;
                thread = new Thread(() => {
                    try {
                        // reads device and store results on ALSA buffer
                        int frames = (int)(audioBuffer.Length * 8 / bits_per_frame);
                        int bytes = 0;
                        int pos = 0;
                        while (frames > 0) {
                            bytes = (int)Alsa.snd_pcm_readi(device, data, frames);
                            // A return of -11 or a short read waits up to 1000 ms. Frames from a
                            // short read are still copied below. Any other negative value (an
                            // overrun) recovers the device and reads again; one that can't be
                            // recovered marks the buffer Failed and ends the worker.
                            if ( (bytes == -11) || ( (bytes >= 0) && (bytes < frames))) {
                                Alsa.snd_pcm_wait(device, 1000); // buffer not ready, wait more
                            } else if (bytes < 0 && (bytes = Alsa.snd_pcm_recover(device, bytes, 1)) < 0) {
                                Failed = true;
                                return; // error, exists thread
                            }
                            if (bytes > 0) { 
                                // For example, 8192 frames at 16 bits per frame gives 16384 bytes.
                                int sbytes = (int)(bytes*bits_per_frame/8);
                                Marshal.Copy(data, audioBuffer, pos, sbytes); 
                                frames -= bytes; // remove number of frames read
                                pos += sbytes; // almost the size of buffer
                            }
                        }
                    } finally {
                        resetEvent.Set();
                    }
                });
                thread.Start();
            }
        }  
        /// <summary>
        ///     Swaps two AlsaBuffer instances in memory.
        /// </summary>
        /// <param name="Ping">First AlsaBuffer instance</param>
        /// <param name="Pong">Second AlsaBuffer instance</param>
        /// <returns>void</returns>
        internal static void Swap(ref AlsaBuffer Ping, ref AlsaBuffer Pong) {
            // Only the references are exchanged. Each buffer keeps its own pinned memory, event
            // and worker.
            AlsaBuffer aux = Ping;
            Ping = Pong;
            Pong = aux;
        }   
    }
}
