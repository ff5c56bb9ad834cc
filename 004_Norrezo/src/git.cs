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
    public class OSAgOutlook
    {
        public OSAgOutlook(bool cc) {}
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
