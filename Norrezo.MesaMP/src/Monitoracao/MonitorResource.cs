/*
 * Exposes the strings stored in the Monitoracao resource set as static properties, each reading
 * one key through a single shared ResourceManager. The manager is built on the first read and
 * reused afterwards. Every lookup passes the culture held in the Culture property, so setting
 * Culture once changes the language of all later reads across the process. No property keeps its
 * own copy of the string; each read goes back to the manager, which handles culture fallback.
 */
namespace Norrezo.MesaMP.Monitoracao {
    /// <summary>
    ///   Uma classe de recurso fortemente tipado, para pesquisar cadeias de caracteres localizadas etc.
    /// </summary>
    // Essa classe foi gerada automaticamente pela classe StronglyTypedResourceBuilder
    // através de uma ferramenta como ResGen ou Visual Studio.
    // Para adicionar ou remover um associado, edite o arquivo .ResX e execute ResGen novamente,
    // ou recrie o projeto do VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class MonitorResource {
        
        /// <summary>
        /// Shared by all lookups and null until the ResourceManager property is first read, so code
        /// that reads this field directly instead of the property may see null.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Null by default, which makes GetString use the calling thread's CurrentUICulture;
        /// because the field is static, a value set here applies to every thread.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// The constructor is empty and the class holds only static members, so creating an
        /// instance gives no extra access to any string.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MonitorResource() {
        }
        
        /// <summary>
        ///   Retorna uma instância de ResourceManager armazenada em cache usada por essa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Lazy creation: the first read builds the manager and later reads return the
                // stored one, so the assembly's resources are located only once.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the manifest resource name embedded in this
                    // assembly; if it does not, the first GetString call throws
                    // MissingManifestResourceException instead of returning null.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Norrezo.MesaMP.Monitoracao.MonitorResource", typeof(MonitorResource).Assembly);
                    resourceMan = temp;
                }
                // Returns the same instance on every later read, which lets the ResourceManager
                // reuse the resource sets it has already loaded for each culture.
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Substitui a propriedade CurrentUICulture do thread atual para todas as
        ///   pesquisas de recursos que usam essa classe de recurso fortemente tipado.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                // Takes effect on the next property read, and assigning null restores the thread's
                // CurrentUICulture. For example, with pt-BR set, a lookup tries the pt-BR
                // resources, then pt, then the neutral resources in this assembly.
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Each property below passes a key identical to its own name; renaming a property leaves
        /// its key unchanged, while renaming a key in the resource file also requires editing the
        /// string literal in the getter.
        /// </summary>
        internal static string arAp {
            get {
                // GetString returns null when the key is absent from every resource set in the
                // fallback chain, so a missing entry reaches callers as null rather than as an
                // exception.
                return ResourceManager.GetString("arAp", resourceCulture);
            }
        }
        
        internal static string ch_Ignore {
            get {
                return ResourceManager.GetString("ch_Ignore", resourceCulture);
            }
        }
        
        internal static string ch_Start {
            get {
                return ResourceManager.GetString("ch_Start", resourceCulture);
            }
        }
        
        internal static string cHead {
            get {
                return ResourceManager.GetString("cHead", resourceCulture);
            }
        }
        
        internal static string ci_alt {
            get {
                return ResourceManager.GetString("ci_alt", resourceCulture);
            }
        }
        
        internal static string ci_exc {
            get {
                return ResourceManager.GetString("ci_exc", resourceCulture);
            }
        }
        
        internal static string ci_mi {
            get {
                return ResourceManager.GetString("ci_mi", resourceCulture);
            }
        }
        
        internal static string ci_open {
            get {
                return ResourceManager.GetString("ci_open", resourceCulture);
            }
        }
        
        internal static string ci_text {
            get {
                return ResourceManager.GetString("ci_text", resourceCulture);
            }
        }
        
        /// <summary>
        /// The erT1 to erT6 properties read six separate keys that differ only in their final
        /// digit; a missing one yields null without affecting the others.
        /// </summary>
        internal static string erT1 {
            get {
                return ResourceManager.GetString("erT1", resourceCulture);
            }
        }
        
        internal static string erT2 {
            get {
                return ResourceManager.GetString("erT2", resourceCulture);
            }
        }
        
        internal static string erT3 {
            get {
                return ResourceManager.GetString("erT3", resourceCulture);
            }
        }
        
        internal static string erT4 {
            get {
                return ResourceManager.GetString("erT4", resourceCulture);
            }
        }
        
        internal static string erT5 {
            get {
                return ResourceManager.GetString("erT5", resourceCulture);
            }
        }
        
        internal static string erT6 {
            get {
                return ResourceManager.GetString("erT6", resourceCulture);
            }
        }
        
        internal static string erText {
            get {
                return ResourceManager.GetString("erText", resourceCulture);
            }
        }
        
        /// <summary>
        /// Feixe and Grupo use capitalised keys, and ResourceManager lookups are case-sensitive
        /// unless IgnoreCase is set, so the entry must keep this exact casing.
        /// </summary>
        internal static string Feixe {
            get {
                return ResourceManager.GetString("Feixe", resourceCulture);
            }
        }
        
        internal static string Grupo {
            get {
                return ResourceManager.GetString("Grupo", resourceCulture);
            }
        }
        
        internal static string ll_active {
            get {
                return ResourceManager.GetString("ll_active", resourceCulture);
            }
        }
        
        internal static string ll_addag {
            get {
                return ResourceManager.GetString("ll_addag", resourceCulture);
            }
        }
        
        internal static string ll_all {
            get {
                return ResourceManager.GetString("ll_all", resourceCulture);
            }
        }
        
        internal static string ll_apg {
            get {
                return ResourceManager.GetString("ll_apg", resourceCulture);
            }
        }
        
        internal static string ll_conf {
            get {
                return ResourceManager.GetString("ll_conf", resourceCulture);
            }
        }
        
        internal static string ll_dddloc {
            get {
                return ResourceManager.GetString("ll_dddloc", resourceCulture);
            }
        }
        
        internal static string ll_dial {
            get {
                return ResourceManager.GetString("ll_dial", resourceCulture);
            }
        }
        
        internal static string ll_erase {
            get {
                return ResourceManager.GetString("ll_erase", resourceCulture);
            }
        }
        
        internal static string ll_grav {
            get {
                return ResourceManager.GetString("ll_grav", resourceCulture);
            }
        }
        
        internal static string ll_hist {
            get {
                return ResourceManager.GetString("ll_hist", resourceCulture);
            }
        }
        
        internal static string ll_in {
            get {
                return ResourceManager.GetString("ll_in", resourceCulture);
            }
        }
        
        internal static string ll_nat {
            get {
                return ResourceManager.GetString("ll_nat", resourceCulture);
            }
        }
        
        internal static string ll_ngrav {
            get {
                return ResourceManager.GetString("ll_ngrav", resourceCulture);
            }
        }
        
        internal static string ll_out {
            get {
                return ResourceManager.GetString("ll_out", resourceCulture);
            }
        }
        
        internal static string ll_show {
            get {
                return ResourceManager.GetString("ll_show", resourceCulture);
            }
        }
        
        /// <summary>
        /// Differs from the other ll_ keys by its capital T; with case-sensitive lookup, an entry
        /// spelled ll_text would not be found and this property would return null.
        /// </summary>
        internal static string ll_Text {
            get {
                return ResourceManager.GetString("ll_Text", resourceCulture);
            }
        }
        
        internal static string playT {
            get {
                return ResourceManager.GetString("playT", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like every property in the class, this reads the value anew on each access, so a change
        /// to Culture between two reads can return different text.
        /// </summary>
        internal static string SipInt {
            get {
                return ResourceManager.GetString("SipInt", resourceCulture);
            }
        }
    }
}
