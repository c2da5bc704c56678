/*
 * Runs the shared database tests against SqlServer, with an xUnit class fixture that starts a TDS
 * Servidor over sqlserver.db once for the class and stops it on disposal.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using TdsServer;
using ValdaLor.AccesoBaseDatos;
using ValdaLor.Excepciones;
using Xunit;

namespace ValdaLor.Tests
{
	/// <summary>Starts the SQL Server stand-in on the port of the SQL connection string.</summary>
	public class ServidorSql : IDisposable
	{
		private Servidor servidor;

		public ServidorSql()
		{
			string origen = new SqlConnectionStringBuilder(ConfigurationSettings.AppSettings["SQL"]).DataSource;
			// For a DataSource like "localhost,1433", 1433 becomes the port; without a comma the
			// index throws.
			servidor = new Servidor(int.Parse(origen.Split(',')[1]),"sqlserver.db");
			servidor.Iniciar();
		}

		public void Dispose()
		{
			servidor.Detener();
		}
	}

	public class PruebasSqlServer : PruebasBaseDatos, IClassFixture<ServidorSql>
	{
		/// <summary>
		/// Requesting the fixture makes xUnit create ServidorSql, starting the server, before this
		/// class's tests run.
		/// </summary>
		public PruebasSqlServer(ServidorSql servidor)
		{
		}

		protected override BaseDatos Crear()
		{
			SqlServer sql = new SqlServer();
			sql.KeyName = "SQL";
			return(sql);
		}

		protected override void AgregarParametro(IDbCommand cmd,string name,object valor)
		{
			((SqlServer)bd).AgregarParametroAComando(cmd,name,valor,0);
		}

		protected override void VerificarClaveDuplicada(Exception inner)
		{
			// 2627 is mapped through sqlserver.xml
			Assert.IsType<EasyExcepcion>(inner);
			Assert.Equal("Ya existe un registro con la misma clave",inner.Message);
			Assert.Equal(2627,((SqlException)inner.InnerException).Number);
		}

		[Fact]
		public void ErrorSinMapeoConservaNumeroYMensaje()
		{
			// Unmapped errors are still wrapped, keeping number 50000 and the server text naming
			// NADA.
			EasyExcepcion ex = Assert.Throws<EasyExcepcion>(() => Ejecutar("update CLIENTES set NADA = 1"));
			Assert.StartsWith("50000 ",ex.InnerException.Message);
			Assert.Contains("NADA",ex.InnerException.Message);
		}
	}
}
