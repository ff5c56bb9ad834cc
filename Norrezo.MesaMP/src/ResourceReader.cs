/*
 * Looks up strings in this assembly's Norrezo.MesaMP.Resource resources through one
 * ResourceManager, which is created on first use.
 */
using System;
using System.Resources;
using System.Reflection;

namespace Norrezo.MesaMP
{
	internal static class ResourceReader
	{
		private static ResourceManager res = null;
		private static ResourceManager Manager
		{
			get
			{
				if(res == null)
					res = new ResourceManager("Norrezo.MesaMP.Resource",
						System.Reflection.Assembly.GetExecutingAssembly());
				return res;
			}
		}

		internal static string Tecla(int val)
		{
			// Keys are built from a prefix and the number, so Tecla(3) reads "Tecla3"; GetString
			// returns null when a key is missing.
			return Manager.GetString("Tecla" + val.ToString());
		}

        internal static string LigList(int val)
        {
            return Manager.GetString("liglist" + val.ToString());
        }
        internal static string String(string key)
        {
            return Manager.GetString(key);
        }
	}
}
