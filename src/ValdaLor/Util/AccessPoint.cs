using System.Collections.Specialized;
using System.Configuration;

namespace ValdaLor.Util
{
	/// <summary>
	/// Lee los parametros de la configuracion de la aplicacion
	/// </summary>
	public class AccessPoint
	{
		/// <summary>
		/// The value of keyname in the config section named aplicacion (a NameValueSectionHandler
		/// section), or in appSettings when aplicacion is empty; null when absent.
		/// </summary>
		public static string GetParametro(string aplicacion,string keyname)
		{
			NameValueCollection seccion = ConfigurationSettings.AppSettings;
			if(aplicacion != null && aplicacion != "")
			{
				seccion = ConfigurationSettings.GetConfig(aplicacion) as NameValueCollection;
			}
			return(seccion == null ? null : seccion[keyname]);
		}
	}
}
