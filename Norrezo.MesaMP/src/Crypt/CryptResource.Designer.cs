namespace Norrezo.MesaMP.Crypt {
    /// <summary>
    ///   Uma classe de recurso de tipo de alta estratégia para pesquisar cadeias de caracteres localizadas etc.
    /// </summary>
    // Esta classe foi gerada automaticamente pela classe StronglyTypedResourceBuilder
    // através de uma ferramenta como ResGen ou Visual Studio.
    // Para adicionar ou remover um associado, edite o arquivo .ResX e execute ResGen novamente
    // com a opção /str, ou recrie o projeto do VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute(), global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class CryptResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CryptResource() {
        }
        
        /// <summary>
        ///   Retorna a instância de cache de ResourceManager usada por essa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Norrezo.MesaMP.Crypt.CryptResource", typeof(CryptResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Substitui a propriedade CurrentUICulture do thread atual para todas as
        ///   buscas de recursos que usam essa classe de recurso de tipo de alta estratégia.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string edsNew {
            get {
                return ResourceManager.GetString("edsNew", resourceCulture);
            }
        }
        
        internal static string edsOld {
            get {
                return ResourceManager.GetString("edsOld", resourceCulture);
            }
        }
        
        internal static string edsRep {
            get {
                return ResourceManager.GetString("edsRep", resourceCulture);
            }
        }
        
        internal static string edsText {
            get {
                return ResourceManager.GetString("edsText", resourceCulture);
            }
        }
        
        internal static string senhaCad {
            get {
                return ResourceManager.GetString("senhaCad", resourceCulture);
            }
        }
        
        internal static string senhaMesa {
            get {
                return ResourceManager.GetString("senhaMesa", resourceCulture);
            }
        }
        
        internal static string senhaProg {
            get {
                return ResourceManager.GetString("senhaProg", resourceCulture);
            }
        }
    }
}
