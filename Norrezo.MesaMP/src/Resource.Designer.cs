namespace Norrezo.MesaMP {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resource() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Norrezo.MesaMP.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string connRefused {
            get {
                return ResourceManager.GetString("connRefused", resourceCulture);
            }
        }
        
        internal static string versaoErrada {
            get {
                return ResourceManager.GetString("versaoErrada", resourceCulture);
            }
        }
        
        internal static string askVer {
            get {
                return ResourceManager.GetString("askVer", resourceCulture);
            }
        }
        
        internal static string ErroMesaId {
            get {
                return ResourceManager.GetString("ErroMesaId", resourceCulture);
            }
        }
        
        internal static string SrvNaoDisp {
            get {
                return ResourceManager.GetString("SrvNaoDisp", resourceCulture);
            }
        }
        
        internal static string guarda {
            get {
                return ResourceManager.GetString("guarda", resourceCulture);
            }
        }
        
        internal static string RSendoChamado {
            get {
                return ResourceManager.GetString("RSendoChamado", resourceCulture);
            }
        }
        
        internal static string rcDespertador {
            get {
                return ResourceManager.GetString("rcDespertador", resourceCulture);
            }
        }
        
        internal static string RSendoChamRech {
            get {
                return ResourceManager.GetString("RSendoChamRech", resourceCulture);
            }
        }
        
        internal static string RSendoChamConfer {
            get {
                return ResourceManager.GetString("RSendoChamConfer", resourceCulture);
            }
        }
        
        internal static string rcTronco {
            get {
                return ResourceManager.GetString("rcTronco", resourceCulture);
            }
        }
        
        internal static string rcRamal {
            get {
                return ResourceManager.GetString("rcRamal", resourceCulture);
            }
        }
    }
}
