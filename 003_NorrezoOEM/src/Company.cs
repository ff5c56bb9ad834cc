using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Norrezo.PABX;
using Norrezo.PABX.Protocol;

namespace Norrezo.OEM
{
    public static class Company
    {
        public static Image Logo
        {
            get { return Resource1.bradaza; }
        }
        public static Image Background
        {
            get { return Resource1.norrezo; }
        }
        public static Color BackColor
        {
            get { return Color.FromArgb(250, 251, 250); }
        }
        public static string DefaultLanguage
        {
            get { return "pt-BR"; }
        }
        public static bool AllowId(PabxIds id)
        {
            foreach (info cur in modellist)
            {
                // Only the first entry with this id is checked: the id is allowed when the
                // currently configured exchange is that entry's model.
                if (id == cur.id) return Vals.Pabx == cur.model;
            }
            // Ids not listed here are never allowed.
            return false;
        }

        public static void SetupModels(ComboBox CB, Model cfg)
        {
            CB.Items.Clear();
            // If cfg appears more than once, the last matching position wins.
            int idx = -1;
            int i = 0;
            foreach (info cur in modellist)
            {
                CB.Items.Add(cur.tag);
                if (cur.model == cfg)
                {
                    idx = i;
                }
                i++;
            }
            // Stays -1 when cfg is not in the list, leaving the box with no selection.
            CB.SelectedIndex = idx;
        }

        public static Model SelectModel(int index)
        {
            if (index >= 0 && index < modellist.Count)
            {
                return modellist[index].model;
            }
            // Out of range indexes, including -1 from an empty selection, fall back to XIP-270.
            return Model.XIP_270;
        }

        public static string GetModelName()
        {
            return Vals.Pabx.ToString();
        }

        #region Our List of Id, Models and Name
        /// <summary>
        /// One row per supported exchange: its model, the identifier it reports, and the text shown
        /// in the list.
        /// </summary>
        class info
        {
            public Model model;
            public PabxIds id;
            public string tag;
            public info(Model m, PabxIds i, string t)
            {
                model   = m;
                id      = i;
                tag     = t;
            }
        }
        /// <summary>
        /// The list order is the combo box order, so an index from SetupModels maps back through
        /// SelectModel; reordering entries changes which model each saved index selects.
        /// </summary>
        static List<info> modellist = new List<info>
        {
            new info(Model.XIP_500      , PabxIds.XIP_500       , "XIP-500"),
            new info(Model.XIP_270      , PabxIds.XIP_270       , "XIP-270"),
            new info(Model.XIP_240      , PabxIds.XIP_240       , "XIP-240"),
            new info(Model.XIP_230      , PabxIds.XIP_230       , "XIP-230"),
            new info(Model.XIP_220      , PabxIds.XIP_220       , "XIP-220"),
            new info(Model.XIP_220_GSM  , PabxIds.XIP_220_GSM   , "XIP-220 GSM"),
            new info(Model.XT_320       , PabxIds.XT_320        , "XT-320"),
            new info(Model.XT_160       , PabxIds.XT_160        , "XT-160"),
            new info(Model.XT_100       , PabxIds.XT_100        , "XT-100"),
            new info(Model.XIP_230_LITE , PabxIds.XIP_230_LITE  , "XIP-230 LITE"),
            new info(Model.XIP_220_LITE , PabxIds.XIP_220_LITE  , "XIP-220 LITE"),
            new info(Model.XIP_220_GSM_L, PabxIds.XIP_220_GSM_L , "XIP-220 GSM LITE"),
            new info(Model.XIP_220P_GIGA, PabxIds.XIP_220_PLUS_G, "XIP-220 Plus Giga"),
            new info(Model.XIP_220_LITE_IP, PabxIds.XIP_220_LITE_IP , "XIP-220 LITE IP"),
            new info(Model.XIP_220P_CPE, PabxIds.XIP_220P_CPE , "XIP-220 Plus CPE")
        };
        #endregion
    }
}
