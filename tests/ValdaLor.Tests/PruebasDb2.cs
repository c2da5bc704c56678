/*
 * Runs the shared PruebasBaseDatos tests against Db2, then checks that Aplicacion selects the
 * database file and that OleDb recordsets return query rows.
 */
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using ValdaLor.AccesoBaseDatos;
using Xunit;

namespace ValdaLor.Tests
{
	public class PruebasDb2 : PruebasBaseDatos
	{
		protected override BaseDatos Crear()
		{
			Db2 db2 = new Db2();
			db2.KeyName = "DB2";
			return(db2);
		}

		protected override void AgregarParametro(IDbCommand cmd,string name,object valor)
		{
			((Db2)bd).AgregarParametroAComando(cmd,name,valor,0);
		}

		protected override void VerificarClaveDuplicada(Exception inner)
		{
			// Duplicate keys surface as an unmapped SqliteException whose message names
			// CLIENTES.ID.
			Assert.IsType<SqliteException>(inner);
			Assert.Contains("CLIENTES.ID",inner.Message);
		}

		[Fact]
		public void AplicacionEligeLaSeccionDeLaConfiguracion()
		{
			// Deleting first means the assertion proves the create statement itself produced
			// ventas.db.
			File.Delete("ventas.db");
			bd.Aplicacion = "Ventas";
			Ejecutar("create table VENTAS (ID int)");
			Assert.True(File.Exists("ventas.db"));
		}

		[Fact]
		public void LeeRecordSetDevuelveLasFilasDeLaConsulta()
		{
			OleDb oledb = new OleDb();
			oledb.KeyName = "OLEDB";
			ADODB.Recordset rs = oledb.LeeRecordSet("select NOMBRE, SALDO from CLIENTES order by ID");
			// Expects exactly two rows in ID order, Ana then Beto, then EOF.
			Assert.Equal(2,rs.RecordCount);
			Assert.Equal("Ana",rs.Fields[0].Value);
			rs.MoveNext();
			Assert.Equal("Beto",rs.Fields[0].Value);
			rs.MoveNext();
			Assert.True(rs.EOF);
		}
	}
}
