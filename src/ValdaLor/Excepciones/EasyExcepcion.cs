using System;

namespace ValdaLor.Excepciones
{
	/// <summary>
	/// Excepcion de la libreria: Message is mensaje and InnerException is inner, in either order.
	/// </summary>
	public class EasyExcepcion : ApplicationException
	{
		public EasyExcepcion(string mensaje,Exception inner) : base(mensaje,inner)
		{
		}
		public EasyExcepcion(Exception inner,string mensaje) : base(mensaje,inner)
		{
		}
	}
}
