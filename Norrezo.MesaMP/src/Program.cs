/*
 * Starts the console application. It sets the culture, loads the saved configuration and sets the
 * model's values, then runs the main window.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Norrezo.MesaMP.Config;
using Norrezo.OEM;
using Norrezo.PABX;

namespace Norrezo.MesaMP {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(Company.DefaultLanguage);
            Configuracao.Load(Profile.Path + "data/mesamp.xml");
            // Vals is set before the main window exists, so counts such as NRamaisTotal are in
            // place before any window reads them.
            Vals.Update(Company.SelectModel(Configuracao.Modelo));
            Application.Run(new MesaMP());
        }
    }
}
