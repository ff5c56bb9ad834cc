/*
 * Supplies branding values (logo, background image, back color, default language) and one fixed
 * table that pairs each Model with its PabxIds value and display text. AllowId, SetupModels and
 * SelectModel all read that table. SetupModels fills a ComboBox in table order, so SelectModel can
 * turn a combo index straight back into a model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Norrezo.PABX;
using static Norrezo.PABX.Protocol;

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
        /// <summary>
        /// Finds the first entry with this id and returns true only when its model is the one
        /// currently in Vals.Pabx. An id missing from the table gives false.
        /// </summary>
        public static bool AllowId(PabxIds id)
        {
            foreach (info cur in modellist)
            {
                if (id == cur.id) return Vals.Pabx == cur.model;
            }
            return false;
        }

        public static void SetupModels(ComboBox CB, Model cfg)
        {
            CB.Items.Clear();
            // Stays -1 when cfg matches no entry, which leaves the ComboBox with nothing selected.
            // If several entries matched, the last one would win.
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
            CB.SelectedIndex = idx;
        }

        /// <summary>
        /// An out-of-range index falls back to XIP270. For example, -1 from an unselected combo or
        /// 15 (one past the last entry) both give XIP270.
        /// </summary>
        public static Model SelectModel(int index)
        {
            if (index >= 0 && index < modellist.Count)
            {
                return modellist[index].model;
            }
            return Model.XIP270;
        }

        /// <summary>
        /// Uses the enum name rather than the table's display text, so XIP220GSM yields
        /// "XIP220GSM", not "XIP-220 GSM".
        /// </summary>
        public static string GetModelName()
        {
            return Vals.Pabx.ToString();
        }

        #region Our List of Id, Models and Name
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
        /// Entry order is the combo order, so index 0 maps to XIP-500 and index 1 to XIP-270.
        /// Reordering rows changes which model each saved index selects.
        /// </summary>
        static List<info> modellist = new List<info>
        {
            new info(Model.XIP500      , PabxIds.PABXXIP500       , "XIP-500"),
            new info(Model.XIP270      , PabxIds.PABXXIP270       , "XIP-270"),
            new info(Model.XIP240      , PabxIds.PABXXIP240       , "XIP-240"),
            new info(Model.XIP230      , PabxIds.PABXXIP230       , "XIP-230"),
            new info(Model.XIP220      , PabxIds.PABXXIP220       , "XIP-220"),
            new info(Model.XIP220GSM  , PabxIds.PABXXIP220GSM   , "XIP-220 GSM"),
            new info(Model.XT320       , PabxIds.PABXXT320        , "XT-320"),
            new info(Model.XT160       , PabxIds.PABXXT160        , "XT-160"),
            new info(Model.XT100       , PabxIds.PABXXT100        , "XT-100"),
            new info(Model.XIP230LITE , PabxIds.PABXXIP230LT  , "XIP-230 LITE"),
            new info(Model.XIP220LITE , PabxIds.PABXXIP220LT  , "XIP-220 LITE"),
            new info(Model.XIP220GSMLITE, PabxIds.PABXXIP220GSMLT , "XIP-220 GSM LITE"),
            new info(Model.XIP220GIGA, PabxIds.PABXXIP220GIGA, "XIP-220 Plus Giga"),
            new info(Model.XIP220LITEIP, PabxIds.PABXXIP220LITEIP , "XIP-220 LITE IP"),
            new info(Model.XIP220GIGAL, PabxIds.PABXXIP220GIGAL , "XIP-220 Plus CPE")
        };
        #endregion
    }
}
