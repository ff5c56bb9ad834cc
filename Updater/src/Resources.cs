/*
 * Holds the updater's seven user messages in Portuguese, English and Spanish, and returns them in
 * one language chosen at construction.
 */
using System.Linq;

namespace Updater {
    /// <summary>
    /// The member order matches the column order of the string table: por 0, eng 1, esp 2.
    /// </summary>
    enum Languages { por, eng, esp } ;
    
    class Resource {
        private readonly int lang;
        private string[,] strings;

        public Resource(Languages l) {
            // Seven rows, one per message, and three columns, one per language.
            strings =  new string[7,3]; 
            
	        // por	                                          ||	eng	                                               ||   esp
            strings[0, 0] = "Lendo as configurações do arquivo"; strings[0, 1] = "Reading configuration file"; strings[0, 2] = "Lectura archivo de configuración";
            strings[1, 0] = "Nenhum servidor foi encontrado"; strings[1, 1] = "No update server was found"; strings[1, 2] = "No se encontró ningún servidor";
            strings[2, 0] = "Desconectou do servidor"; strings[2, 1] = "Disconnected from server"; strings[2, 2] = "Desconectado del servidor";
            strings[3, 0] = "Conectando em "; strings[3, 1] = "Connecting to "; strings[3, 2] = "Conexión a ";
            strings[4, 0] = "Recebendo arquivo "; strings[4, 1] = "Receiving file "; strings[4, 2] = "Recebendo el fichero ";
            strings[5, 0] = "Atualizando Arquivos"; strings[5, 1] = "Updating Files"; strings[5, 2] = "Actualizando los ficheiros";
            strings[6, 0] = "Atualização executada com sucesso"; strings[6, 1] = "All updates were successful"; strings[6, 2] =  "Todas las actualizaciones se realizaron con éxito" ;
            // The enum value is used directly as the column index, so every property returns a
            // string from the chosen language.
            lang = (int)l;
        }

        internal string ReadingCfg   { get { return strings[0, lang]; } }
        internal string NoServer     { get { return strings[1, lang]; } }
        internal string Disconnected { get { return strings[2, lang]; } }
        internal string Connect      { get { return strings[3, lang]; } }
        internal string Receiving    { get { return strings[4, lang]; } }
        internal string Atualiza     { get { return strings[5, lang]; } }
        /// <summary>
        /// Used both for the final log line and for the message box text.
        /// </summary>
        internal string UpdateOk     { get { return strings[6, lang]; } }
    }
}
