using System;
using Norrezo;
using Norrezo.Agenda;

/// <summary>
/// This file contains all "dummy" block classes
/// </summary>

namespace Norrezo
{
    #region OS-specific modules

    /// <summary>
    /// Placeholder: Flash does nothing, so flash requests are ignored.
    /// </summary>
    public class OSUtil: ISystem
    {
        public void Flash(IntPtr handle) {}
    }
}

namespace Norrezo.OS
{
    /// <summary>
    /// Placeholder for the Outlook agenda, a Windows host program: it is never created and finds
    /// nothing.
    /// </summary>
    public class OSAgOutlook: IAgenda
    {
        public OSAgOutlook(bool cc) {}
        public bool IsCreated { get { return false; } }
        public void Create() {}
        public void Destroy() {}
        public string Find(string numero) {return "";}
    }

    public class OutlookConverter: IOutlookConverter
    {
        public OutlookConverter() {}
        /// <summary>
        /// Always returns null, whatever the item and type.
        /// </summary>
        public string getOriginal(OutlookItem data, Original_t type) {return null;}
    }
    #endregion
}
