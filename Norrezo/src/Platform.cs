using System;
using Norrezo.Agenda;
using Norrezo.Snd32;

namespace Norrezo
{
    /// <summary>
    /// OS services a module may ask for; OSUtil is the implementation of this platform.
    /// </summary>
    public interface ISystem
    {
        void Flash(IntPtr handle);
    }

    /// <summary>
    /// What the running platform offers: its kind, the Outlook agenda and the sound devices.
    /// </summary>
    public static class Platform
    {
        public static bool IsLinux
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; }
        }

        public static bool IsVista
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        /// <summary>
        /// The Outlook agenda of this platform; cc selects the contacts of the company folder.
        /// </summary>
        public static IAgenda CreateAgenda(bool cc)
        {
            return new OS.OSAgOutlook(cc);
        }

        /// <summary>
        /// Player on the sound device deviceIndex (-1 is the default device).
        /// </summary>
        public static WavePlayer CreatePlayer(int deviceIndex, WaveFormat format)
        {
            return new WPlayer(deviceIndex, format);
        }

        /// <summary>
        /// Recorder on the sound device deviceIndex (-1 is the default device).
        /// </summary>
        public static WaveRecorder CreateRecorder(int deviceIndex, WaveFormat format)
        {
            return new WRecorder(deviceIndex, format);
        }
    }
}
